/*
 * Tests how the access client gets launch tickets and download grants, and how the download gate
 * limits a grant to the content host. Each test builds ClientAccess, or the authorization handler,
 * over a scripted Handler. The Handler answers each request from a lambda or a queue and records
 * the request and its body in Seen, which the assertions then read. The launch tests expect a
 * refusal to throw, a 401 to give null and a malformed ticket to be rejected. The download test
 * opens the gate, sends requests through it and checks which of them carried the grant.
 */
using System.Net;
using CyroZo.Desktop;
using Xunit;

namespace VelmeTix.Tests;

public class AccessTests
{
    /// <summary>
    /// Sixty-four characters, the same length as Grant, so the recorded Authorization headers can
    /// be compared against "Bearer " plus either value.
    /// </summary>
    private const string Session = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Sixty-four copies of 'a', so it can never be confused with Session in the recorded headers.
    /// </summary>
    private static readonly string Grant = new('a', 64);

    /// <summary>
    /// A 403 answer whose JSON body holds only the error code, which the client is expected to turn
    /// into an exception.
    /// </summary>
    private static HttpResponseMessage Denied(string error) => Handler.Json(new { error }, HttpStatusCode.Forbidden);

    [Fact]
    public async Task RequestsALaunchTicketWithTheSessionAndTheJoinPassword()
    {
        // The server gives out a ticket only when the body mentions joinPassword, so the first
        // call, made without a password, is refused with server_password_required.
        var handler = new Handler((request, body) => body.Contains("joinPassword")
            ? Handler.Json(new { launchToken = "ticket-0123456789abcdef", serverId = "velmetix", host = "203.0.113.10", port = 6666, expiresIn = 60 })
            : Denied("server_password_required"));
        var access = new ClientAccess(new HttpClient(handler));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => access.RequestLaunchAsync("velmetix", Session, CancellationToken.None));
        var ticket = await access.RequestLaunchAsync("velmetix", Session, CancellationToken.None, "пароль");

        // The refusal message has to contain this same Cyrillic text, which is also the password
        // sent on the retry.
        Assert.Contains("пароль", refused.Message);
        Assert.Equal(("ticket-0123456789abcdef", 6666), (ticket!.Token, ticket.Port));
        // Both requests, the refused one and the accepted one, send the session as a bearer token.
        Assert.All(handler.Seen, seen => Assert.Equal("Bearer " + Session, seen.Request.Headers.Authorization!.ToString()));
        Assert.Equal("https://access.example/launcher/access/v1/launch", handler.Seen[1].Request.RequestUri!.AbsoluteUri);
        Assert.Contains("\"joinPassword\":\"\\u043F", handler.Seen[1].Body);
    }

    [Fact]
    public async Task LaunchAnswersThatAreNotATicket()
    {
        // One answer is dequeued per request, so each assertion below uses up the next answer in
        // this order.
        var answers = new Queue<HttpResponseMessage>([
            new HttpResponseMessage(HttpStatusCode.Unauthorized),
            Denied("invalid_server_password"),
            Handler.Json(new { launchToken = "ticket-0123456789abcdef", serverId = "velmetix", host = "198.51.100.1", port = 6666, expiresIn = 60 }),
        ]);
        var access = new ClientAccess(new HttpClient(new Handler((_, _) => answers.Dequeue())));

        // A 401 gives null rather than an exception.
        Assert.Null(await access.RequestLaunchAsync("velmetix", Session, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => access.RequestLaunchAsync("velmetix", Session, CancellationToken.None, "x"));
        // This ticket differs from the one accepted in the first test only in its host, and it is
        // expected to be rejected as bad data.
        await Assert.ThrowsAsync<InvalidDataException>(() => access.RequestLaunchAsync("velmetix", Session, CancellationToken.None));
        // All three queued answers are used up by now, and a request for server "other" is still
        // expected to fail with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => access.RequestLaunchAsync("other", Session, CancellationToken.None));
    }

    [Fact]
    public async Task TheDownloadGrantReachesOnlyTheContentHost()
    {
        // Only an empty joinPassword is refused. Any other password gets a grant that lasts an
        // hour.
        var access = new ClientAccess(new HttpClient(new Handler((_, body) => body.Contains("\"joinPassword\":\"\"")
            ? Denied("server_password_required")
            : Handler.Json(new { downloadToken = Grant, serverId = "velmetix", expiresIn = 3600 }))));
        // The content host answers 403 only for paths that end in "gone".
        var content = new Handler((request, _) => new HttpResponseMessage(
            request.RequestUri!.AbsolutePath.EndsWith("gone") ? HttpStatusCode.Forbidden : HttpStatusCode.OK));
        // The same handler instance is passed to the gate, which puts the grant on it, and to the
        // client that sends the content requests.
        var headers = new DownloadAuthorizationHandler { InnerHandler = content };
        using var client = new HttpClient(headers);
        Task<string?> Account(CancellationToken _) => Task.FromResult<string?>(Session);

        // An empty password makes the grant request fail, so opening the gate throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DownloadAccessGate.OpenAsync(Account, access, headers, "velmetix", "", CancellationToken.None));
        // With no session there is no grant, and the gate throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => DownloadAccessGate.OpenAsync(_ => Task.FromResult<string?>(null), access, headers, "velmetix", "pw", CancellationToken.None));
        using (await DownloadAccessGate.OpenAsync(Account, access, headers, "velmetix", "pw", CancellationToken.None))
        {
            await client.GetAsync("https://launcher-content.example/launcher/updates/game/stable/a.pak");
            await client.GetAsync("https://updates.example/launcher/updates/game/stable/manifest.json");
            await client.GetAsync("https://launcher-content.example/launcher/updates/game/stable/a.pak?x=1");
            // A 403 from the content host while the grant is attached comes back as
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.GetAsync("https://launcher-content.example/launcher/updates/game/gone"));
        }
        await client.GetAsync("https://launcher-content.example/launcher/updates/game/stable/b.pak");

        // The five content requests in order: a.pak gets the grant, the other host gets none, the
        // URL with a query gets none, "gone" gets the grant, and b.pak, sent after the handle is
        // disposed, gets none.
        Assert.Equal(["Bearer " + Grant, null, null, "Bearer " + Grant, null],
            content.Seen.Select(seen => seen.Request.Headers.Authorization?.ToString()));
    }

    [Fact]
    public async Task ARevokedSessionGetsNoDownloadGrant()
    {
        var access = new ClientAccess(new HttpClient(new Handler((_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized))));

        // A 401 on the grant request becomes UnauthorizedAccessException whose message reports the
        // revoked session.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => access.RequestDownloadAsync("velmetix", Session, CancellationToken.None, ""));

        Assert.Contains("Сеанс Republic отозван", refused.Message);
    }
}
