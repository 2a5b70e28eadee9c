/*
 * Shows desktop notification cards for chat messages and calls posted by the chat web page hosted
 * in WebView2. Messages count only if they come from the chat origin; a session message sets the
 * current chat user, and show requests must match that user, a valid channel and an allowed kind.
 * Cards are suppressed while the session is locked, the input desktop is not the default one, or
 * the chat view is visible in the active window. Event ids are remembered to drop duplicates, at
 * most three cards stay open, and a click posts a click message back to the page after checking
 * the same conditions again.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows;

namespace CyroZo.Desktop;

internal sealed class ChatNotifications : IDisposable
{
    private readonly CoreWebView2 _core;
    private readonly FrameworkElement _view;
    private readonly Action _activate;
    private readonly List<ChatNotificationWindow> _cards = [];
    /// <summary>
    /// Holds kind:eventId keys of cards already shown, so the same event is not shown twice.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    /// <summary>
    /// The chat user the page last reported; null blocks all show requests.
    /// </summary>
    private string? _user;
    private bool _locked;
    private bool _disposed;

    internal ChatNotifications(CoreWebView2 core, FrameworkElement view, Action activate)
    {
        _core = core; _view = view; _activate = activate;
        core.WebMessageReceived += Message;
        SystemEvents.SessionSwitch += SessionSwitch;
    }
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetUserObjectInformation(nint handle, int index, StringBuilder name, int size, out int needed);
    private static string? Text(JsonElement element, string key, int max) => element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { } s && s.Length <= max ? s : null;
    private static bool Id(string? value) => value is not null && Regex.IsMatch(value, "\\A[A-Za-z0-9._:@-]{1,128}\\z");
    private static bool DesktopUnlocked()
    {
        // If the input desktop cannot be opened, the result is false and no card is shown.
        nint desktop = OpenInputDesktop(0, false, 1);
        if (desktop == 0) return false;
        // The buffer holds 128 UTF-16 characters, which is the 256 bytes passed as its size; any
        // name other than Default counts as not unlocked.
        try { var name = new StringBuilder(128); return GetUserObjectInformation(desktop, 2, name, 256, out _) && name.ToString() == "Default"; }
        finally { CloseDesktop(desktop); }
    }

    private void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_disposed || !Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || !AccountAccess.IsChatOrigin(source)) return;
        try
        {
            var json = e.WebMessageAsJson;
            // Messages longer than 4096 characters are dropped before parsing.
            if (json.Length > 4096) return;
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var type = Text(root, "type", 64);
            if (type == "republic.notifications.session")
            {
                var user = Text(root, "userId", 128);
                // A null user is accepted and signs the notifications out; a non-null id with
                // characters outside the allowed set is ignored.
                if (user is not null && !Id(user)) return;
                // A change of user closes all cards and forgets seen events, so nothing from the
                // previous account remains.
                if (_user != user) { Clear(); _seen.Clear(); _user = user; }
                return;
            }
            if (type == "republic.notifications.clear") { Clear(Text(root, "kind", 16) == "call" ? "call" : null); return; }
            if (type != "republic.notifications.show" || _locked || !DesktopUnlocked() || _user is null || !root.TryGetProperty("options", out var options)) return;
            var userId = Text(options, "userId", 128);
            var channelId = Text(options, "channelId", 128);
            var spaceId = Text(options, "spaceId", 128);
            var kind = Text(options, "kind", 16);
            // Requests for another user, with a bad channel or space id, or with a kind other than
            // message or call are dropped.
            if (userId != _user || !Id(channelId) || (spaceId is not null && !Id(spaceId)) || kind is not ("message" or "call")) return;

            // Never duplicate the content the user is already reading in the visible chat.
            if ((Window.GetWindow(_view)?.IsActive ?? false) && _view.IsVisible) return;
            var title = Text(root, "title", 128);
            var body = Text(root, "body", 512);
            if (title is null || body is null) return;
            var eventId = Text(options, "eventId", 256);
            if (eventId is not null && !_seen.Add(kind + ":" + eventId)) return;
            // Past 500 keys the set is emptied and the current key is added back, so the event
            // just shown is still caught if it repeats.
            if (_seen.Count > 500) { _seen.Clear(); if (eventId is not null) _seen.Add(kind + ":" + eventId); }
            // Closing the oldest card fires its Closed handler, which removes it from the list and
            // lays out the rest again.
            if (_cards.Count >= 3) _cards[0].Close();
            // The click payload is built now from the validated ids, and null ids such as a
            // missing space are left out.
            var payload = JsonSerializer.Serialize(new { type = "republic.notifications.click", options = new { userId, channelId, spaceId, kind } }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
            var card = new ChatNotificationWindow(title, body, kind, () =>
            {
                // A click that arrives after lock or an account change must not reopen a now-unauthorized room.
                if (_disposed || _locked || !DesktopUnlocked() || _user != userId) return;
                _activate(); _core.PostWebMessageAsJson(payload);
            });
            _cards.Add(card); card.Closed += (_, _) => { _cards.Remove(card); Position(); }; Position(); card.Show();
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    private void Position()
    {
        // Cards are placed from newest to oldest, so the newest card gets position 0.
        for (var index = 0; index < _cards.Count; index++) _cards[_cards.Count - 1 - index].Position(index);
    }

    private void SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Other session changes, such as remote connects, leave the lock state as it is.
        if (e.Reason is not (SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)) return;
        // SystemEvents raises this event on another thread, so the state change is marshalled to
        // the view's dispatcher.
        _ = _view.Dispatcher.BeginInvoke(() =>
        {
            _locked = e.Reason == SessionSwitchReason.SessionLock;
            if (_locked) Clear();
        });
    }

    internal void Clear(string? kind = null)
    {
        // A copy is iterated because each Close removes the card from the list.
        foreach (var card in _cards.ToArray()) if (kind is null || card.Kind == kind) card.Close();
        // Clearing calls also forgets call event ids, so the same call can notify again later.
        if (kind == "call") _seen.RemoveWhere(static key => key.StartsWith("call:", StringComparison.Ordinal));
    }
    internal void Reset() { Clear(); _user = null; _seen.Clear(); }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing from the static SystemEvents matters because a static event keeps the
        // subscriber alive.
        Reset(); _core.WebMessageReceived -= Message; SystemEvents.SessionSwitch -= SessionSwitch;
    }
}
