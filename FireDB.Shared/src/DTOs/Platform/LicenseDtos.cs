/*
 * License features, validation outcomes and enforcement modes. No member has an explicit value, so
 * each number is its position from zero (Valid is 2), and inserting a member shifts every later
 * one.
 */
namespace FireDB.Shared.DTOs.Platform;

public enum LicenseFeature
{
    FireDbCore,
    Felis,
    FireBuddy,
    FirstGlimpse,
    MediaPortal
}

public enum LicenseValidationStatus
{
    Disabled,
    NotConfigured,
    Valid,
    NotYetValid,
    ExpiredGracePeriod,
    Expired,
    InvalidSignature,
    InvalidFormat,
    UnsupportedFormatVersion,
    UnknownSigningKey,
    RevokedSigningKey,
    CustomerMismatch,
    InstallationMismatch,
    ClockRollbackSuspected,
    FeatureNotLicensed,
    Error
}

public enum LicenseEnforcementMode
{
    Disabled,
    Observe,
    Enforced
}
