/*
 * Holds relative request paths built from base constants by compile-time concatenation. Every path
 * starts with a slash and ends without one.
 */
namespace FireDB.Shared.Constants;

public static class ApiRoutes
{
    /// <summary>
    /// The Existing routes sit at the root, without the /api/v1 prefix used below.
    /// </summary>
    public const string ExistingAuth = "/auth";
    public const string ExistingAuthLogin = "/auth/login";
    public const string ExistingAuthRfidLogin = "/auth/login/rfid";
    public const string ExistingEinsatz = "/einsatz";
    public const string ExistingEinsatzAktuell = "/einsatz/aktuell";
    public const string ExistingFahrzeug = "/fahrzeug";

    public const string MobileBase = "/api/v1/mobile";
    public const string Access = MobileBase + "/access";
    public const string AccessCheck = Access + "/check";
    public const string Auth = MobileBase + "/auth";
    public const string Device = MobileBase + "/device";
    public const string DeviceRegister = Device + "/register";
    /// <summary>
    /// Bases nest: FireBuddyDeviceSessionClaim becomes
    /// /api/v1/mobile/firebuddy/device/session/claim, so changing MobileBase or FireBuddyDevice
    /// moves every route built on it.
    /// </summary>
    public const string FireBuddyDevice = MobileBase + "/firebuddy/device";
    public const string FireBuddyDeviceRegister = FireBuddyDevice + "/register";
    public const string FireBuddyDeviceStatus = FireBuddyDevice + "/status";
    public const string FireBuddyDevicePending = FireBuddyDevice + "/pending";
    public const string FireBuddyDeviceSessionClaim = FireBuddyDevice + "/session/claim";
    public const string FireBuddyDeviceActiveIncidentSession = FireBuddyDevice + "/session/einsatz";
    public const string FireBuddy = MobileBase + "/firebuddy";
    public const string License = MobileBase + "/license";
    public const string Einsaetze = MobileBase + "/einsaetze";
    public const string Lage = MobileBase + "/lage";
    public const string Media = MobileBase + "/media";
    public const string Sync = MobileBase + "/sync";
    public const string Push = MobileBase + "/push";

    public const string PlatformBase = "/api/v1/platform";
    /// <summary>
    /// These two spell out the platform prefix instead of building on PlatformBase, so changing
    /// PlatformBase leaves them unchanged.
    /// </summary>
    public const string PlatformMessaging = "/api/v1/platform/messaging";
    public const string PlatformBuildingPlans = "/api/v1/platform/building-plans";
}
