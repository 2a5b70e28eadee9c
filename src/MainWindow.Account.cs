/*
 * Handles the account commands the page sends: signing in, registering with an emailed code,
 * resetting a password, signing out, loading the dossier and opening the side chat. AccountCommand
 * dispatches each message. The form actions go through RunAccountAsync, which checks the fields
 * with FieldError and runs the service call. It then turns any exception into panel text with
 * AccountMessage and copies the service's view into the state with SyncAccount. The shared state
 * carries the phase, busy flag, error and notice, and each change is followed by Post so the page
 * redraws. The chat view's WebView2 core is created on the first open, and chatLoaded records
 * whether it holds a ticketed page.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CyroZo.Desktop;

namespace CyroZo;

/// <summary>The account panel and the chat beside the page.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// Created in StartGame on the shared access client; AccountCommand ignores every command while
    /// it is still null.
    /// </summary>
    private AccountAccess? accountAccess;
    /// <summary>
    /// Built on the chat view's CoreWebView2 the first time the chat opens, with a callback that
    /// reveals the window and shows the chat; SyncAccount resets it on sign-out and OnClosed
    /// disposes it.
    /// </summary>
    private ChatNotifications? notifications;
    /// <summary>
    /// True once the chat view has navigated to a ticketed address, so a later open only shows the
    /// view instead of asking for a new ticket; CloseChat(end: true) clears it.
    /// </summary>
    private bool chatLoaded;

    private void AccountCommand(JsonElement message)
    {
        // Every command here needs the account service, so nothing happens before StartGame has
        // created it.
        if (accountAccess is not { } account) return;
        // Missing or non-string fields read as empty strings rather than null, so FieldError still
        // runs its checks on them instead of skipping them.
        string email = Text(message, "email"), password = Text(message, "password"), code = Text(message, "code");
        switch (Text(message, "type"))
        {
            case "accountOpen":
                state.AccountOpen = Flag(message, "open");
                // Opening the panel fetches the account again in the background; the Post below
                // shows the panel at once, and RefreshAccountAsync posts again when its call ends.
                if (state.AccountOpen) _ = RefreshAccountAsync();
                Post();
                break;
            // A phase switch is taken only while signed out and not busy, and only to one of the
            // three form phases; any other request matches no case and is ignored, so the page
            // cannot jump into verify or reset-confirm without the server step.
            case "accountPhase" when account.Account is null && Text(message, "phase") is "login" or "register" or "reset" && !state.AccountBusy:
                state.AccountPhase = Text(message, "phase");
                state.AccountError = state.AccountNotice = "";
                Post();
                break;
            case "login":
                // The refused text is shown only when the service throws
                // UnauthorizedAccessException; after a successful call SyncAccount moves the phase
                // to signed-in.
                _ = RunAccountAsync(FieldError(email, password), "Неверный e-mail или пароль.", async () =>
                    await account.LoginAsync(email, password, CancellationToken.None));
                break;
            case "register":
                _ = RunAccountAsync(FieldError(email, password), "Регистрация отклонена.", async () =>
                {
                    // Where the service requires it, the player's access session vouches for the new account.
                    var legacy = account.Feature?.SteamRequired == true ? await ClientSessionAsync(CancellationToken.None) : null;
                    // The phase moves to verify only after this call returns; an exception skips
                    // that line and leaves the register form up with the error shown.
                    await account.BeginRegisterAsync(email, password, legacy, CancellationToken.None);
                    state.AccountPhase = "verify";
                });
                break;
            case "verify":
                // FieldError gets only the code here, so the email and password fields are not
                // checked for this step.
                _ = RunAccountAsync(FieldError(code: code), "Неверный или просроченный код.", async () =>
                    await account.VerifyAsync(code, CancellationToken.None));
                break;
            case "reset":
                _ = RunAccountAsync(FieldError(email), "Сброс пароля отклонён.", async () =>
                {
                    await account.BeginResetAsync(email, CancellationToken.None);
                    // reset-confirm is reached only when the reset request succeeded.
                    state.AccountPhase = "reset-confirm";
                });
                break;
            case "resetConfirm":
                _ = RunAccountAsync(FieldError(password: password, code: code), "Неверный или просроченный код.", async () =>
                {
                    // RunAccountAsync clears the notice before running the action, so the success
                    // notice is set here, after the call, and survives to the Post.
                    await account.ConfirmResetAsync(code, password, CancellationToken.None);
                    state.AccountPhase = "login";
                    state.AccountNotice = "Пароль изменён. Войдите с новым паролем.";
                });
                break;
            case "logout":
                // No field check; afterwards SyncAccount finds no account and, coming from
                // signed-in, clears the passport, resets the notifications and ends the chat.
                _ = RunAccountAsync(null, "Не удалось выйти из аккаунта.", async () => await account.LogoutAsync(CancellationToken.None));
                break;
            case "dossier": _ = LoadDossierAsync(); break;
            case "chat": _ = OpenChatAsync(); break;
            // Only hides the view; the chat page stays loaded so its notifications keep arriving.
            case "closeChat": CloseChat(end: false); break;
        }
    }

    private async Task RefreshAccountAsync()
    {
        // The null-forgiving operator relies on StartGame having run first, as StartLauncherAsync
        // arranges before calling this.
        try { await accountAccess!.RefreshAsync(CancellationToken.None); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed refresh still falls through to SyncAccount, so the state shows whatever the
            // service now holds.
            state.AccountError = AccountMessage(exception, "Сеанс аккаунта истёк. Войдите снова.");
        }
        SyncAccount();
        Post();
    }

    /// <summary>The Require* checks of AccountAccess, each with the field that it refuses.</summary>
    private static string? FieldError(string? email = null, string? password = null, string? code = null)
    {
        // Checks run in the order email, password, code, and the first failure wins; a bad email
        // with a short password reports only the email message. A null argument skips its check.
        try { if (email is not null) AccountAccess.RequireEmail(email); }
        catch (InvalidDataException) { return "Введите e-mail в виде name@example.com."; }
        try { if (password is not null) AccountAccess.RequirePassword(password); }
        catch (InvalidDataException) { return "Пароль должен содержать от 12 до 128 символов."; }
        try { if (code is not null) AccountAccess.RequireCode(code); }
        catch (InvalidDataException) { return "Код подтверждения состоит из 8 цифр."; }
        // Null means every given field passed, which RunAccountAsync takes as leave to call the
        // service.
        return null;
    }

    /// <summary>
    /// refused is the caller's own text for a rejected credential; the two
    /// InvalidOperationException cases match the message text exactly, and any unmatched exception
    /// shows its own message.
    /// </summary>
    private static string AccountMessage(Exception exception, string refused) => exception switch
    {
        UnauthorizedAccessException => refused,
        InvalidOperationException { Message: "mail_unavailable" } => "Отправка писем сейчас недоступна. Попробуйте позже.",
        InvalidOperationException { Message: "account_request_rejected" } => "Сервер аккаунтов отклонил запрос. Проверьте данные.",
        InvalidDataException => "Сервер аккаунтов вернул недопустимый ответ.",
        HttpRequestException or TaskCanceledException => "Нет связи с сервером аккаунтов. Проверьте подключение к интернету.",
        _ => exception.Message,
    };

    private async Task RunAccountAsync(string? fieldError, string refused, Func<Task> action)
    {
        // One account call at a time; a command that arrives while busy is dropped without
        // touching the error or notice.
        if (state.AccountBusy) return;
        // A field error is shown without any service call, and the busy flag is never set for it.
        state.AccountError = fieldError ?? "";
        state.AccountNotice = "";
        if (fieldError is null)
        {
            // Busy is posted before the await so the page can lock the form during the call.
            state.AccountBusy = true;
            Post();
            try { await action(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { state.AccountError = AccountMessage(exception, refused); }
            // Busy is cleared after success and failure alike, since the catch takes every
            // exception except OutOfMemoryException.
            state.AccountBusy = false;
            SyncAccount();
        }
        Post();
    }

    /// <summary>Copies the account service's view into the state; signing out ends the chat and its notifications.</summary>
    private void SyncAccount()
    {
        var account = accountAccess!;
        // A null Feature means the service's settings are not known yet, and every flag below then
        // reads false.
        state.AccountConfigKnown = account.Feature is not null;
        state.AccountEnabled = account.Feature?.Enabled ?? false;
        state.AccountMailReady = account.Feature?.MailReady ?? false;
        state.AccountChatReady = account.Feature?.ChatReady ?? false;
        state.Account = account.Account;
        // The signed-out branch runs only on a transition from signed-in, so a login or register
        // form in progress keeps its phase.
        if (state.Account is not null) state.AccountPhase = "signed-in";
        else if (state.AccountPhase == "signed-in")
        {
            state.AccountPhase = "login";
            state.AccountPassport = null;
            state.AccountDossierPhase = "idle";
            notifications?.Reset();
            // end: true also navigates the chat to a blank page and clears chatLoaded, so the next
            // open asks for a new ticket.
            CloseChat(end: true);
        }
    }

    private async Task LoadDossierAsync()
    {
        // Ignored when signed out or while a load is running, so repeated clicks start only one
        // request.
        if (accountAccess?.Account is null || state.AccountDossierPhase == "loading") return;
        state.AccountDossierPhase = "loading";
        Post();
        try
        {
            state.AccountPassport = await accountAccess.DossierAsync(CancellationToken.None);
            // A null dossier is a normal answer, shown as empty and not as an error.
            state.AccountDossierPhase = state.AccountPassport is null ? "empty" : "ready";
        }
        catch (OperationCanceledException) { state.AccountDossierPhase = "idle"; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            state.AccountDossierPhase = "error";
            state.AccountError = AccountMessage(exception, "Сеанс аккаунта истёк. Войдите снова.");
        }
        Post();
    }

    /// <summary>Opens the chat site beside the page with a fresh ticket, or says in the account panel why it can't.</summary>
    private async Task OpenChatAsync()
    {
        // A signed-in account and a ready chat are both required; otherwise the account panel
        // opens with the reason instead of the chat.
        if (accountAccess?.Account is null || accountAccess.Feature?.ChatReady != true)
        {
            state.AccountOpen = true;
            state.AccountError = accountAccess?.Account is null ? "Войдите в аккаунт, чтобы открыть чат." : "Чат сейчас недоступен.";
            Post();
            return;
        }
        ShowChat();
        // A chat that is already loaded is only shown again, without a new ticket.
        if (chatLoaded) return;
        try
        {
            var url = await accountAccess.ChatTicketAsync(CancellationToken.None);
            // The core and the notifications built on it are made once, and later tickets reuse
            // them.
            if (chatView.CoreWebView2 is null)
            {
                await chatView.EnsureCoreWebView2Async(await WebEnvironment());
                notifications = new ChatNotifications(chatView.CoreWebView2!, chatView, () => { Reveal(); ShowChat(); });
            }
            // chatLoaded is set only after the navigation starts, so a failure above leaves the
            // next open to request a ticket again.
            chatView.CoreWebView2!.Navigate(url.AbsoluteUri);
            chatLoaded = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // ShowChat already made the view visible, so a failure hides it again and moves the
            // reason into the account panel.
            CloseChat(end: false);
            state.AccountOpen = true;
            state.AccountError = AccountMessage(exception, "Сеанс аккаунта истёк. Войдите снова.");
            Post();
        }
    }

    private void ShowChat()
    {
        chatView.Visibility = Visibility.Visible;
        state.ChatOpen = true;
        Post();
    }

    /// <summary>Hides the chat; it keeps running for its notifications unless end is set.</summary>
    private void CloseChat(bool end)
    {
        chatView.Visibility = Visibility.Collapsed;
        state.ChatOpen = false;
        if (end && chatLoaded)
        {
            // Navigating to about:blank unloads the chat page but keeps the WebView2 core, which a
            // later open reuses with a new ticket.
            chatView.CoreWebView2?.Navigate("about:blank");
            chatLoaded = false;
        }
        Post();
    }
}
