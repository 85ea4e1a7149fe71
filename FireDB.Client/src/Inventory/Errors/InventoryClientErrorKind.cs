/*
 * Kinds of inventory client failure, from validation and auth errors to offline, timeout and
 * server problems.
 */
namespace FireDB.Client.Inventory.Errors;

public enum InventoryClientErrorKind
{
    Validation,
    Unauthorized,
    Forbidden,
    NotFound,
    Conflict,
    Offline,
    Timeout,
    Server,
    Unknown
}
