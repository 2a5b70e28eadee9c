/*
 * Talks to the launcher's account web service and keeps the signed-in session: a service config
 * decides whether accounts are enabled, login or a verify code yields a session token that is kept
 * DPAPI-encrypted on disk, and that token is then sent as a bearer token for the profile, dossier,
 * chat ticket and logout calls. Registration and password reset run in two steps: a first call
 * stores a flow id and flow secret, and a second call with the emailed code sends them back. All
 * calls go through RequestAsync, which caps response size, rejects redirects and non-JSON replies,
 * and turns 401 or 403 into UnauthorizedAccessException. Parsers validate every field and throw
 * InvalidDataException on anything out of range.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace CyroZo.Desktop;

/// <summary>Verifies the launcher-owned chat account endpoints and the native DPAPI session secret.</summary>
internal sealed class AccountAccess(HttpClient http)
{
    private static readonly Uri Base = new("https://portal.example/launcher/access/v1/account/");
    private readonly HttpClient _http = http;
    private string? _token;
    /// <summary>
    /// Flow id and secret are set only by SetFlow and sent back by VerifyAsync and
    /// ConfirmResetAsync; RequireFlow throws if either is missing.
    /// </summary>
    private string? _flowId;
    private string? _flowSecret;
    internal AccountFeature? Feature { get; private set; }
    internal RepublicAccount? Account { get; private set; }
    internal string? SessionToken => _token;

    internal async Task<RepublicPassport?> DossierAsync(CancellationToken cancel)
    {
        if (_token is null || Account is null) throw new UnauthorizedAccessException();
        // Token and account id are copied before the await so the reply can be dropped if a logout
        // or another login changed the session meanwhile.
        var token = _token;
        var accountId = Account.AccountId;
        using var document = await RequestAsync("dossier", null, token, cancel);
        if (_token != token || Account?.AccountId != accountId) throw new OperationCanceledException("Account session changed");
        return ParseDossier(document.RootElement);
    }

    internal static RepublicPassport? ParseDossier(JsonElement root)
    {
        var passport = root.GetProperty("passport");
        // A JSON null passport means there is no dossier and returns null; a missing property
        // throws from GetProperty.
        if (passport.ValueKind == JsonValueKind.Null) return null;
        string Text(string key, int max, bool required = true)
        {
            var text = passport.GetProperty(key).GetString() ?? "";
            // Each text field must fit its maximum length and contain no control characters; empty
            // or blank text is allowed only when required is false, as for patronymic.
            if (text.Length > max || required && string.IsNullOrWhiteSpace(text) || text.Any(char.IsControl)) throw new InvalidDataException();
            return text;
        }
        var fullName = Text("fullName", 160);
        var lastName = Text("lastName", 80);
        var firstName = Text("firstName", 80);
        var patronymic = Text("patronymic", 80, false);
        var birthDate = Text("birthDate", 10);
        // birthDate must be exactly yyyy-MM-dd in invariant culture, so 2001-02-30 or 2001-2-3
        // fails and the whole dossier is rejected.
        if (!DateOnly.TryParseExact(birthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new InvalidDataException();
        var birthPlace = Text("birthPlace", 256);
        var cid = Text("cid", 80);
        string? photo = null;
        // Photo problems never reject the dossier: any exception other than OutOfMemoryException
        // in this block leaves photo null, while bad text fields still throw.
        try
        {
            if (passport.TryGetProperty("photo", out var value) && value.ValueKind != JsonValueKind.Null)
            {
                var revision = value.GetProperty("revision").GetString() ?? "";
                var encoded = value.GetProperty("jpegBase64").GetString() ?? "";
                // revision must be 64 lowercase hex characters so it can be compared with the
                // lowercased SHA-256 hex of the decoded bytes.
                if (revision.Length != 64 || revision.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) || encoded.Length is < 4 or > 131_072) throw new InvalidDataException();
                var bytes = Convert.FromBase64String(encoded);
                // The bytes must re-encode to exactly the same Base64 string, start with FF D8 and
                // end with FF D9, stay within 98,304 bytes and hash to revision, all before any
                // image decoder sees them.
                if (bytes.Length < 4 || bytes.Length > 98_304 || Convert.ToBase64String(bytes) != encoded || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[^2] != 0xFF || bytes[^1] != 0xD9 || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != revision) throw new InvalidDataException();
                using var stream = new MemoryStream(bytes);
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
                // Only a single-frame JPEG of exactly 144 by 180 pixels is accepted.
                if (decoder is not JpegBitmapDecoder || decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth != 144 || decoder.Frames[0].PixelHeight != 180) throw new InvalidDataException();
                // CopyPixels forces a full decode so corrupt image data throws here instead of
                // when the photo is shown; for a 24-bit frame the stride is (144 × 24 + 7) / 8 =
                // 432 bytes.
                var frame = decoder.Frames[0]; var stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8; frame.CopyPixels(new byte[stride * frame.PixelHeight], stride, 0);
                // The original encoded string is reused for the data URI, which the round-trip
                // check above proved canonical.
                photo = "data:image/jpeg;base64," + encoded;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { photo = null; }
        return new RepublicPassport(fullName, lastName, firstName, patronymic, birthDate, birthPlace, cid, photo);
    }
    private static string SessionPath => Path.Combine(LauncherStorage.DataRoot, "republic-account.dpapi");

    internal async Task RefreshAsync(CancellationToken cancel)
    {
        // The config call sends no token, so it works with no session.
        using var config = await RequestAsync("config", null, null, cancel);
        Feature = ParseFeature(config.RootElement);
        // When accounts are disabled only the in-memory session is dropped; the encrypted file is
        // left on disk.
        if (!Feature.Enabled) { Account = null; _token = null; return; }
        // The stored token is loaded only when none is held, so a token from a login that finished
        // earlier is kept.
        _token ??= Load();
        if (_token is null) return;
        var refreshingToken = _token;
        try
        {
            using var me = await RequestAsync("me", null, refreshingToken, cancel);
            // The profile is applied only if no login, logout or clear replaced the token while
            // the request ran.
            if (_token == refreshingToken) Account = ParseAccount(me.RootElement.GetProperty("account"));
        }
        catch (UnauthorizedAccessException)
        {
            // A 401 or 403 deletes the stored session, but only if it is still the token that was
            // refused; other errors propagate and keep the session.
            if (_token == refreshingToken) Clear();
        }
    }

    internal async Task LoginAsync(string email, string password, CancellationToken cancel)
    {
        RequireEmail(email);
        RequirePassword(password);
        using var document = await RequestAsync("login", new { email, password }, null, cancel);
        Accept(document.RootElement);
    }

    internal async Task BeginRegisterAsync(string email, string password, string? legacy, CancellationToken cancel)
    {
        // Registration and reset both send email, so they need the config to report mail as ready;
        // this also means RefreshAsync must have run.
        if (Feature?.MailReady != true) throw new InvalidOperationException("mail_unavailable");
        RequireEmail(email);
        RequirePassword(password);
        // The legacy value, when not null, goes as the bearer token of the register request.
        using var document = await RequestAsync("register", new { email, password }, legacy, cancel);
        SetFlow(document.RootElement);
    }

    internal async Task VerifyAsync(string code, CancellationToken cancel)
    {
        RequireCode(code);
        RequireFlow();
        using var document = await RequestAsync("verify", new { flowId = _flowId, flowSecret = _flowSecret, code }, null, cancel);
        Accept(document.RootElement);
        // The flow is cleared only after Accept succeeds, so a wrong or rejected code leaves it in
        // place for another attempt.
        _flowId = _flowSecret = null;
    }

    internal async Task BeginResetAsync(string email, CancellationToken cancel)
    {
        if (Feature?.MailReady != true) throw new InvalidOperationException("mail_unavailable");
        RequireEmail(email);
        using var document = await RequestAsync("reset/request", new { email }, null, cancel);
        SetFlow(document.RootElement);
    }

    internal async Task ConfirmResetAsync(string code, string password, CancellationToken cancel)
    {
        RequireCode(code); RequirePassword(password); RequireFlow();
        using var document = await RequestAsync("reset/confirm", new { flowId = _flowId, flowSecret = _flowSecret, code, password }, null, cancel);
        // Only a status of reset counts as success; afterwards the local session is cleared, so
        // the user must log in again with the new password.
        if (document.RootElement.GetProperty("status").GetString() != "reset") throw new InvalidDataException();
        _flowId = _flowSecret = null;
        Clear();
    }

    internal async Task LogoutAsync(CancellationToken cancel)
    {
        // The server logout runs only with a token; if it throws, Clear below is skipped and the
        // local session stays.
        if (_token is not null) using (await RequestAsync("logout", new { }, _token, cancel)) { }
        Clear();
        _flowId = _flowSecret = null;
    }

    internal async Task<Uri> ChatTicketAsync(CancellationToken cancel)
    {
        if (Feature?.ChatReady != true || _token is null || Account is null) throw new InvalidOperationException();
        using var document = await RequestAsync("chat/ticket", new { }, _token, cancel);
        var expires = document.RootElement.GetProperty("expiresIn").GetInt32();
        // The ticket must expire in 1 to 60 seconds, which is also checked before the URL.
        if (expires is < 1 or > 60) throw new InvalidDataException();
        return ValidateChatTicket(document.RootElement.GetProperty("url").GetString() ?? "");
    }

    internal static AccountFeature ParseFeature(JsonElement root) => new(
        root.GetProperty("enabled").GetBoolean(), root.GetProperty("mailReady").GetBoolean(),
        root.GetProperty("chatReady").GetBoolean(), root.GetProperty("steamRequired").GetBoolean());

    internal static RepublicAccount ParseAccount(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString() ?? "";
        var identityId = root.GetProperty("identityId").GetString() ?? "";
        var email = root.GetProperty("email").GetString() ?? "";
        var displayName = root.GetProperty("displayName").GetString() ?? "";
        // Both ids must parse as non-empty GUIDs and emailVerified must be the JSON literal true;
        // a string "true" fails.
        if (!Guid.TryParse(accountId, out var guid) || guid == Guid.Empty ||
            !Guid.TryParse(identityId, out var identity) || identity == Guid.Empty ||
            root.GetProperty("emailVerified").ValueKind != JsonValueKind.True ||
            displayName.Length is < 1 or > 80 || displayName.Any(char.IsControl)) throw new InvalidDataException();
        RequireEmail(email);
        // The verified flag is stored as true because any other value was rejected above.
        return new(accountId, identityId, email, displayName, true);
    }

    internal static Uri ValidateChatTicket(string value)
    {
        // The ticket URL must be on the chat origin, have path /republic-auth and no query, and
        // carry the ticket only in the fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !IsChatOrigin(uri)
            || uri.AbsolutePath != "/republic-auth" || uri.Query != "" || !uri.Fragment.StartsWith("#ticket=", StringComparison.Ordinal))
            throw new InvalidDataException();
        // Slicing from 8 drops the eight characters of "#ticket=", leaving a ticket that must be
        // 43 letters, digits, underscores or hyphens.
        var ticket = uri.Fragment[8..];
        if (ticket.Length != 43 || ticket.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '_' and not '-')) throw new InvalidDataException();
        return uri;
    }

    /// <summary>
    /// Scheme, host, port 443 and empty user info must all match exactly; ChatNotifications uses
    /// this to check message sources.
    /// </summary>
    internal static bool IsChatOrigin(Uri uri) => uri.Scheme == "https" && uri.Host == "chat.portal.example" && uri.Port == 443 && uri.UserInfo == "";
    internal static void RequireCode(string code) { if (code.Length != 8 || code.Any(c => c is < '0' or > '9')) throw new InvalidDataException(); }
    internal static void RequirePassword(string password) { if (password.Length is < 12 or > 128) throw new InvalidDataException(); }
    internal static void RequireEmail(string email) { if (email.Length is < 3 or > 254 || email.Any(char.IsWhiteSpace) || email.Any(char.IsControl) || email.Count(static c => c == '@') != 1) throw new InvalidDataException(); }
    private void RequireFlow() { if (_flowId is null || _flowSecret is null) throw new InvalidOperationException(); }
    private void SetFlow(JsonElement root)
    {
        var status = root.GetProperty("status").GetString();
        // The flow lifetime must be 1 to 1200 seconds.
        if (status != "accepted" || root.GetProperty("expiresIn").GetInt32() is < 1 or > 1200)
            throw new InvalidDataException();
        var id = root.GetProperty("flowId").GetString();
        var secret = root.GetProperty("flowSecret").GetString();
        // flowId must parse as a GUID and flowSecret must be 32 to 128 letters, digits,
        // underscores or hyphens.
        if (!Guid.TryParse(id, out _) || secret is null || secret.Length is < 32 or > 128
            || secret.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '_' and not '-')) throw new InvalidDataException();
        _flowId = id; _flowSecret = secret;
    }
    private void Accept(JsonElement root)
    {
        var token = root.GetProperty("sessionToken").GetString() ?? "";
        if (token.Length != 64 || token.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException();
        var account = ParseAccount(root.GetProperty("account"));
        // Save runs first, so if writing the file throws, the in-memory token and account stay as
        // they were.
        Save(token); _token = token; Account = account;
    }

    private static string? Load()
    {
        LauncherStorage.CheckPath(SessionPath);
        if (!File.Exists(SessionPath)) return null;
        try
        {
            var file = new FileInfo(SessionPath);
            // Files larger than 8192 bytes are ignored instead of being decrypted.
            if (file.Length > 8192) return null;
            // CurrentUser scope means only the same Windows user can decrypt the file; a
            // CryptographicException returns null, while other I/O errors propagate.
            var token = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            return token.Length == 64 && token.All(char.IsAsciiHexDigit) ? token : null;
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    private static void Save(string token)
    {
        LauncherStorage.CheckPath(LauncherStorage.DataRoot); Directory.CreateDirectory(LauncherStorage.DataRoot);
        // A unique temporary name keeps concurrent saves from writing to the same file.
        LauncherStorage.CheckPath(SessionPath); var temporary = SessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        LauncherStorage.CheckPath(temporary);
        File.WriteAllBytes(temporary, System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        ClientAccess.RestrictFile(temporary);
        // The encrypted, access-restricted temporary file replaces the session file by an
        // overwriting move, so the session file is never left half-written.
        File.Move(temporary, SessionPath, true);
    }

    private void Clear() { LauncherStorage.CheckPath(SessionPath); if (File.Exists(SessionPath)) File.Delete(SessionPath); _token = null; Account = null; }

    private async Task<JsonDocument> RequestAsync(string route, object? body, string? token, CancellationToken cancel)
    {
        // The dossier gets a larger cap because it can hold a Base64 photo of up to 131,072
        // characters.
        var maxBytes = route == "dossier" ? 147_456 : 16_384;
        // Requests without a body are sent as GET and the others as POST with a JSON body.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(Base, route));
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        // Reading only the headers first lets the body be streamed against the size cap.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        // A 401 or 403 is reported whatever its body, so a revoked session is cleared.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException();
        // A final request URI that differs from the one sent rejects redirects; a declared
        // Content-Length over the cap is rejected early, and the read loop enforces the cap when
        // no length is declared.
        if (response.RequestMessage?.RequestUri != request.RequestUri || response.Content.Headers.ContentLength > maxBytes || response.Content.Headers.ContentType?.MediaType != "application/json")
            throw new InvalidDataException();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("account_request_rejected");
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var output = new MemoryStream(); var buffer = new byte[2048]; int read;
        while ((read = await stream.ReadAsync(buffer, cancel)) != 0)
        {
            // The cap is checked before each write, so with a 16,384 cap a reply is rejected as
            // soon as a chunk would take it past 16,384 bytes.
            if (output.Length + read > maxBytes) throw new InvalidDataException();
            output.Write(buffer, 0, read);
        }
        return JsonDocument.Parse(output.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
    }
}
