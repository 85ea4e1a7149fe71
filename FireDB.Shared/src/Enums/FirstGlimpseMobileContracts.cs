/*
 * Mobile contract enums for what was captured, which media kind, and the access-check result
 * overall and per user, client and device. Each access enum has Unknown as 0.
 */
namespace FireDB.Shared.Enums;

public enum CaptureType
{
    Lage = 0,
    Photo = 1,
    Video = 2,
    Audio = 3
}

/// <summary>
/// Photo is 0 here but 1 in CaptureType, which puts Lage first. Converting by casting the number
/// turns CaptureType.Photo into Video.
/// </summary>
public enum FirstGlimpseMediaType
{
    Photo = 0,
    Video = 1,
    Audio = 2
}

public enum MobileAccessStatus
{
    Unknown = 0,
    Allowed = 1,
    RequiresLogin = 2,
    RequiresDeviceRegistration = 3,
    Denied = 4,
    NotImplemented = 5
}

public enum MobileAccessUserStatus
{
    Unknown = 0,
    Authenticated = 1,
    Active = 2,
    Inactive = 3,
    Blocked = 4,
    NotFound = 5
}

public enum MobileAccessClientStatus
{
    Unknown = 0,
    Allowed = 1,
    Unsupported = 2,
    Blocked = 3
}

public enum MobileAccessDeviceStatus
{
    Unknown = 0,
    Provided = 1,
    Registered = 2,
    NotRegistered = 3,
    Blocked = 4,
    Revoked = 5,
    NotPersisted = 6
}
