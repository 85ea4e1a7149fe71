/*
 * Manages vehicle pictures by numbered slot: read a vehicle's picture status, upload a stream with
 * its file name and content type into a slot, or delete a slot.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Models;

namespace FireDB.Services;

public interface IFahrzeugImageStore
{
    Task<FahrzeugBilderStatusDto> GetBilderStatusAsync(
        string fahrzeugId,
        CancellationToken ct = default);

    Task UploadBildAsync(
        string fahrzeugId,
        int slot,
        Stream fileStream,
        string fileName,
        string contentType,
        CancellationToken ct = default);

    Task DeleteBildAsync(
        string fahrzeugId,
        int slot,
        CancellationToken ct = default);
}
