/// <summary>
/// The answer of the floating licence server, as ActivationClient maps it and ProjectSession reads it.
/// </summary>
internal enum FloatingLicenseStatus
{
    Validated,
    Exhausted,
    Rejected,
    AuthorizationFailed,
    Released,
    NotLeased,
    Revoked,
}
