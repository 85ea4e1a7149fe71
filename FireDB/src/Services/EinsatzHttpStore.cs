using System.Net.Http;
using System.Text.Json;
using FireDB.Models;
using FireDB.Serialization;

namespace FireDB.Services;

/// <summary>
/// Incidents under "einsatz", the same REST pattern as DienstHttpStore.
/// </summary>
public sealed class EinsatzHttpStore
    : HttpStoreStringIdBase<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>
{
    public EinsatzHttpStore(HttpClient http, JsonSerializerOptions? json = null)
        : base(http, "einsatz", json ?? JsonDefaults.Options) { }
}
