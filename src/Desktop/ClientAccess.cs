/*
 * Gets and uses a per-account session token from a JSON HTTP access service. AuthorizeAsync signs
 * a server challenge with a local per-account key and exchanges the signature for a session token.
 * SaveSession stores that token encrypted for the current Windows user, and LoadSession reads it
 * back. The token is then sent as a bearer header to RequestLaunchAsync and RequestDownloadAsync.
 * Responses are size-capped and checked field by field, and unexpected shapes raise
 * InvalidDataException. LogoutAsync removes the stored token and then asks the service to revoke
 * it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroZo.Desktop;

internal sealed class ClientAccess(HttpClient http)
{
	private static readonly Uri Base = new("https://access.example/launcher/access/v1/");
	/// <summary>
	/// Serializes request properties in camelCase to match the service's field names.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
	private readonly HttpClient _http = http;

	private static string CredentialPath(uint accountId)
	{
		// One file per account, so sessions for different account ids never overwrite each other.
		return Path.Combine(LauncherStorage.DataRoot, $"republic-session-{accountId}.dpapi");
	}

	internal string? LoadSession(uint accountId)
	{
		var path = CredentialPath(accountId);
		LauncherStorage.CheckPath(path);
		if (!File.Exists(path)) return null;
		try
		{
			// A file over 8192 bytes is treated as corrupt, and the catch below deletes it.
			if (new FileInfo(path).Length > 8192) throw new InvalidDataException();
			var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
			RequireToken(token);
			return token;
		}
		catch (Exception ex) when (ex is CryptographicException or IOException or InvalidDataException)
		{
			// Undecryptable, oversized or malformed contents, including a token that fails
			// RequireToken, remove the file so the caller sees no session and authorizes again.
			File.Delete(path);
			return null;
		}
	}

	internal void SaveSession(uint accountId, string token)
	{
		RequireToken(token);
		var finalPath = CredentialPath(accountId);
		LauncherStorage.CheckPath(LauncherStorage.DataRoot);
		LauncherStorage.CheckPath(finalPath);
		Directory.CreateDirectory(LauncherStorage.DataRoot);
		// Writing under a unique temp name and then moving it over the final path means the stored
		// file is never seen half-written; CreateNew fails rather than reuse an existing name.
		var temp = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		LauncherStorage.CheckPath(temp);
		var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
		using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		{
			file.Write(encrypted);
		}
		// Access is restricted while the file still has its temp name, before it takes the final
		// name.
		RestrictFile(temp);
		File.Move(temp, finalPath, true);
	}

	internal async Task LogoutAsync(uint accountId, CancellationToken cancel)
	{
		// The token is read before the file is deleted so the server copy can still be revoked.
		// Network failures and cancellation are swallowed, which means local logout completes even
		// offline.
		var token = LoadSession(accountId);
		var path = CredentialPath(accountId);
		LauncherStorage.CheckPath(path);
		if (File.Exists(path)) File.Delete(path);
		if (token is null) return;
		try
		{
			using var response = await PostAsync("session/revoke", new { }, token, cancel);
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }
	}

	internal async Task<string> AuthorizeAsync(uint accountId, Action<string> status, CancellationToken cancel)
	{
		status("Проверяем локальный ключ Republic…");
		using var key = LocalSteamIdentity.LoadOrCreateKey(accountId);
		var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
		using var start = await PostAsync("local/challenge",
			new { publicKey }, null, cancel);
		start.EnsureSuccessStatusCode();
		using var startJson = await ReadJsonAsync(start, cancel);
		var root = startJson.RootElement;
		var challengeId = RequiredString(root, "challengeId");
		// The challenge id must parse as a GUID. The challenge must decode to exactly 32 bytes and
		// re-encode to the identical text. The expiry must fall within 1 to 120 seconds.
		if (!Guid.TryParse(challengeId, out _)) throw new InvalidDataException("Недопустимый ответ входа Republic.");
		var challenge = RequiredString(root, "challenge");
		byte[] challengeBytes;
		try { challengeBytes = Convert.FromBase64String(challenge); }
		catch (FormatException) { throw new InvalidDataException("Недопустимый ответ входа Republic."); }
		if (challengeBytes.Length != 32 || Convert.ToBase64String(challengeBytes) != challenge ||
			root.GetProperty("expiresIn").GetInt32() is < 1 or > 120)
			throw new InvalidDataException("Недопустимый ответ входа Republic.");
		cancel.ThrowIfCancellationRequested();
		// The signed bytes are a fixed prefix line, the challenge id and the challenge text,
		// joined by newlines; the server must rebuild the same bytes to verify the SHA-256 DER
		// signature.
		var message = Encoding.UTF8.GetBytes("CyroZoLocal/v1\n" + challengeId + "\n" + challenge);
		var signature = Convert.ToBase64String(key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
		status("Подтверждаем доступ к VelmeTix…");
		using var confirm = await PostAsync("local/confirm",
			new { challengeId, signature }, null, cancel);
		confirm.EnsureSuccessStatusCode();
		using var confirmJson = await ReadJsonAsync(confirm, cancel);
		var confirmRoot = confirmJson.RootElement;
		var session = RequiredString(confirmRoot, "sessionToken");
		// The session must be exactly 64 lowercase hex characters, with a GUID identity and a
		// lifetime of 1 to 2592000 seconds (30 × 86400).
		if (session.Length != 64 || session.Any(c => !(char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')) ||
			!Guid.TryParse(RequiredString(confirmRoot, "identityId"), out _) ||
			confirmRoot.GetProperty("expiresIn").GetInt32() is < 1 or > 2592000)
			throw new InvalidDataException("Недопустимый ответ входа Republic.");
		SaveSession(accountId, session);
		return session;
	}

	internal async Task<LaunchTicket?> RequestLaunchAsync(string serverId, string token, CancellationToken cancel, string? joinPassword = null)
	{
		if (serverId != "velmetix") throw new InvalidDataException("Неизвестный сервер.");
		// When no password is given, joinPassword is left out of the JSON entirely rather than
		// sent as null.
		object request = joinPassword is null ? new { serverId }
			: new { serverId, joinPassword };
		using var response = await PostAsync("launch", request, token, cancel);
		// A 401 returns null so the caller can tell that its token is no longer accepted, whereas
		// RequestDownloadAsync throws in this case.
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
		// Only the two known 403 error codes become user messages; any other 403 falls through to
		// EnsureSuccessStatusCode, which throws HttpRequestException.
		if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
		{
			using var deny = await ReadJsonAsync(response, cancel);
			var error = deny.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "";
			if (error == "server_password_required")
				throw new InvalidOperationException("Сервер закрыт. Укажите пароль для входа.");
			if (error == "invalid_server_password")
				throw new InvalidOperationException("Неверный пароль сервера. Нажмите «Играть» и попробуйте ещё раз.");
		}
		response.EnsureSuccessStatusCode();
		using var json = await ReadJsonAsync(response, cancel);
		var root = json.RootElement;
		var ticket = new LaunchTicket(RequiredString(root, "launchToken"), RequiredString(root, "serverId"),
			RequiredString(root, "host"), root.GetProperty("port").GetInt32(), root.GetProperty("expiresIn").GetInt32());
		// The ticket must echo the requested server and match the fixed host and port 6666, with
		// an expiry of 1 to 120 seconds.
		if (ticket.ServerId != serverId || ticket.Host != "203.0.113.10" || ticket.Port != 6666 ||
			ticket.ExpiresIn is < 1 or > 120) throw new InvalidDataException("Сервер вернул недопустимое подключение.");
		RequireToken(ticket.Token);
		return ticket;
	}

	internal async Task<DownloadGrant> RequestDownloadAsync(string serverId, string token, CancellationToken cancel, string joinPassword)
	{
		if (serverId != "velmetix") throw new InvalidDataException("Неизвестный сервер.");
		using var response = await PostAsync("download", new { serverId, joinPassword }, token, cancel);
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Сеанс Republic отозван. Войдите снова.");
		if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
		{
			using var deny = await ReadJsonAsync(response, cancel);
			var error = deny.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "";
			if (error == "server_password_required")
				throw new InvalidOperationException("Сервер закрыт. Укажите пароль для подготовки файлов.");
			if (error == "invalid_server_password")
				throw new InvalidOperationException("Неверный пароль сервера. Повторите действие и введите пароль ещё раз.");
		}
		response.EnsureSuccessStatusCode();
		using var json = await ReadJsonAsync(response, cancel);
		var root = json.RootElement;
		var grant = new DownloadGrant(RequiredString(root, "downloadToken"),
			RequiredString(root, "serverId"), root.GetProperty("expiresIn").GetInt32());
		// Grants may last up to 43200 seconds (12 hours) and need a 64-character lowercase hex
		// token.
		if (grant.ServerId != serverId || grant.ExpiresIn is < 1 or > 43200 ||
			grant.Token.Length != 64 || grant.Token.Any(c => !(char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')))
			throw new InvalidDataException("Недопустимый допуск загрузки.");
		return grant;
	}

	private async Task<HttpResponseMessage> PostAsync(string path, object body, string? token, CancellationToken cancel)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Base, path));
		request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
		if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		// ResponseHeadersRead returns once the headers arrive, leaving the body to ReadJsonAsync;
		// each caller disposes the response.
		return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
	}

	private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancel)
	{
		// Content-Length is checked first when present; a missing header compares false, so the
		// byte count is checked again after reading.
		if (response.Content.Headers.ContentLength > 16384)
			throw new InvalidDataException("Слишком большой ответ сервера.");
		var bytes = await response.Content.ReadAsByteArrayAsync(cancel);
		if (bytes.Length > 16384) throw new InvalidDataException("Слишком большой ответ сервера.");
		return JsonDocument.Parse(bytes);
	}

	private static string RequiredString(JsonElement root, string name)
	{
		// A missing property or a non-string value throws from JsonElement itself rather than
		// InvalidDataException; JSON null yields null and is rejected below.
		var value = root.GetProperty(name).GetString();
		if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || value.Any(char.IsControl))
			throw new InvalidDataException("Неполный ответ сервера.");
		return value;
	}

	private static void RequireToken(string token)
	{
		// Tokens must be 16 to 4096 characters of printable ASCII from '!' to '~', so spaces and
		// control characters are rejected.
		if (token.Length is < 16 or > 4096 || token.Any(c => c is < '!' or > '~'))
			throw new InvalidDataException("Недопустимый токен доступа.");
	}

	internal static void RestrictFile(string path)
	{
		var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User ??
			throw new UnauthorizedAccessException("Неизвестный пользователь Windows.");
		var security = new System.Security.AccessControl.FileSecurity();
		// Turns off inheritance and drops inherited rules, leaving the current user's full-control
		// rule as the only entry.
		security.SetAccessRuleProtection(true, false);
		security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
			sid, System.Security.AccessControl.FileSystemRights.FullControl,
			System.Security.AccessControl.AccessControlType.Allow));
		new FileInfo(path).SetAccessControl(security);
	}
}

internal sealed record LaunchTicket(string Token, string ServerId, string Host, int Port, int ExpiresIn);

internal sealed record DownloadGrant(string Token, string ServerId, int ExpiresIn);
