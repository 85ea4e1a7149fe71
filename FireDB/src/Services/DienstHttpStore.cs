/*
 * Binds the generic string-id HTTP store base to the "dienst" resource, falling back to
 * JsonDefaults.Options when no options are given.
 */
using System.Net.Http;
using System.Text.Json;
using FireDB.Models;
using FireDB.Serialization;

namespace FireDB.Services;

public sealed class DienstHttpStore
    : HttpStoreStringIdBase<DienstReadDto, DienstCreateDto, DienstUpdateDto>
{
    public DienstHttpStore(HttpClient http, JsonSerializerOptions? json = null)
        : base(http, "dienst", json ?? JsonDefaults.Options) { }
}
