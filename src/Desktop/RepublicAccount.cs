/*
 * Three immutable positional records carry account, feature and passport values with value-based
 * equality and no field validation.
 */
namespace CyroZo.Desktop;

public sealed record RepublicAccount(
        string AccountId,
        string IdentityId,
        string Email,
        string DisplayName,
        bool EmailVerified
    );

public sealed record AccountFeature(
        bool Enabled,
        bool MailReady,
        bool ChatReady,
        bool SteamRequired
    );

/// <summary>
/// Every field, BirthDate included, is a string, so callers parse or format it.
/// </summary>
public sealed record RepublicPassport(
        string FullName,
        string LastName,
        string FirstName,
        string Patronymic,
        string BirthDate,
        string BirthPlace,
        string Cid,
        string PhotoDataUrl
    );
