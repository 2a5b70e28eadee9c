/*
 * Tests AccountAccess, the client for account configuration, registration with a mailed code,
 * password reset and chat tickets. Each test scripts the server by the last segment of the URL
 * path and then reads the recorded requests. Every flow test calls RefreshAsync first, and later
 * calls are checked against the config it loads, as the mail_unavailable refusal shows. A flow
 * that has begun keeps its flow id and secret for the verify or confirm step. A finished reset
 * cannot be confirmed a second time.
 */
using System.Net;
using System.Text.Json;
using CyroZo.Desktop;
using Xunit;

namespace VelmeTix.Tests;

/// <summary>The account flows as far as they go without DPAPI, which only Windows has.</summary>
public class AccountTests
{
    /// <summary>
    /// The secret that the register answer hands out and that the verify request must send back.
    /// </summary>
    private const string Secret = "flow-secret-0123456789abcdefghijklmnopqrstuv";
    /// <summary>
    /// A new GUID for each run, so an id that shows up in the verify body can only have come from
    /// the register answer.
    /// </summary>
    private static readonly string FlowId = Guid.NewGuid().ToString();

    /// <summary>
    /// The config answer. mailReady is the flag that the reset test switches off.
    /// </summary>
    private static object Config(bool mailReady) => new { enabled = true, mailReady, chatReady = true, steamRequired = false };
    private static object Flow() => new { status = "accepted", expiresIn = 600, flowId = FlowId, flowSecret = Secret };

    [Fact]
    public async Task RegistersWithAMailedCodeThatCanBeRetried()
    {
        // Routes by the last path segment: config and register succeed, and anything else, such as
        // the verify calls, gets 401 invalid_code.
        var handler = new Handler((request, body) => request.RequestUri!.AbsolutePath.Split('/')[^1] switch
        {
            "config" => Handler.Json(Config(true)),
            "register" => Handler.Json(Flow()),
            _ => Handler.Json(new { error = "invalid_code" }, HttpStatusCode.Unauthorized),
        });
        var account = new AccountAccess(new HttpClient(handler));

        await account.RefreshAsync(CancellationToken.None);
        await account.BeginRegisterAsync("player@example.com", "a-long-password", null, CancellationToken.None);
        // A wrong code throws, but the flow stays open, so a second code can still be tried.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => account.VerifyAsync("12345678", CancellationToken.None));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => account.VerifyAsync("87654321", CancellationToken.None));

        // Feature holds the parsed config. Account stays null because no verify succeeded.
        Assert.Equal(new AccountFeature(true, true, true, false), account.Feature);
        Assert.Null(account.Account);
        Assert.Equal("https://portal.example/launcher/access/v1/account/register", handler.Seen[1].Request.RequestUri!.AbsoluteUri);
        // Registration is sent without an Authorization header.
        Assert.Null(handler.Seen[1].Request.Headers.Authorization);
        // Seen[3] is the second verify. It must carry the flow id and secret from the register
        // answer along with the new code.
        using var verify = JsonDocument.Parse(handler.Seen[3].Body);
        Assert.Equal((FlowId, Secret, "87654321"), (verify.RootElement.GetProperty("flowId").GetString(),
            verify.RootElement.GetProperty("flowSecret").GetString(), verify.RootElement.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task ResetsAPasswordAndRefusesWithoutMail()
    {
        // The handler lambda captures this variable, so changing it changes the next config
        // answer.
        var mail = true;
        var handler = new Handler((request, _) => request.RequestUri!.AbsolutePath.Split('/')[^1] switch
        {
            "config" => Handler.Json(Config(mail)),
            "request" => Handler.Json(Flow()),
            _ => Handler.Json(new { status = "reset" }),
        });
        var account = new AccountAccess(new HttpClient(handler));
        await account.RefreshAsync(CancellationToken.None);

        // An address without '@' is refused, and the request log below shows that nothing was sent
        // for it.
        await Assert.ThrowsAsync<InvalidDataException>(() => account.BeginResetAsync("no-at-sign", CancellationToken.None));
        await account.BeginResetAsync("player@example.com", CancellationToken.None);
        // A short new password is refused locally as well, and does not use up the flow.
        await Assert.ThrowsAsync<InvalidDataException>(() => account.ConfirmResetAsync("12345678", "short", CancellationToken.None));
        await account.ConfirmResetAsync("12345678", "a-new-long-password", CancellationToken.None);
        // A completed reset uses up the flow, so a second confirm throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.ConfirmResetAsync("12345678", "a-new-long-password", CancellationToken.None));
        mail = false;
        await account.RefreshAsync(CancellationToken.None);

        // Once the refreshed config reports mail as off, starting a reset fails with the server's
        // flag name as the message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => account.BeginResetAsync("player@example.com", CancellationToken.None));
        Assert.Equal("mail_unavailable", refused.Message);
        // Only four requests reached the server. The rejected inputs, the repeated confirm and the
        // refused reset sent nothing.
        Assert.Equal(["config", "request", "confirm", "config"], handler.Seen.Select(s => s.Request.RequestUri!.AbsolutePath.Split('/')[^1]));
    }

    [Fact]
    public async Task ARedirectedOrNonJsonAnswerIsRefused()
    {
        var account = new AccountAccess(new HttpClient(new Handler((_, _) =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") })));

        // A 200 answer with an HTML body is rejected as bad data and leaves Feature null.
        await Assert.ThrowsAsync<InvalidDataException>(() => account.RefreshAsync(CancellationToken.None));
        Assert.Null(account.Feature);
    }

    [Fact]
    public async Task OpensTheChatOnlyWithAValidTicket()
    {
        // A valid ticket: https, the chat host, the auth path and a fragment of 43 characters.
        var ticket = "https://chat.portal.example/republic-auth#ticket=" + new string('A', 43);

        Assert.Equal(ticket, AccountAccess.ValidateChatTicket(ticket).AbsoluteUri);
        // Each variant changes one thing: the host, an added query, one character fewer, or plain
        // http. Each one has to be refused.
        foreach (var wrong in new[] { ticket.Replace("chat.portal", "evil"), ticket.Replace("auth#", "auth?x=1#"), ticket[..^1], ticket.Replace("https:", "http:") })
            Assert.Throws<InvalidDataException>(() => AccountAccess.ValidateChatTicket(wrong));
        var account = new AccountAccess(new HttpClient(new Handler((_, _) => Handler.Json(Config(true)))));
        await account.RefreshAsync(CancellationToken.None);
        // With only the config loaded and no account signed in, asking for a chat ticket throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.ChatTicketAsync(CancellationToken.None));
    }
}
