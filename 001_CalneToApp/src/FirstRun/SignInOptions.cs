/*
 * The ways to sign in, as one control: Continue with Apple (Apple's page in AppleSignInWindow),
 * Continue with Google (Google's page in the browser, answered to a loopback listener on this PC;
 * the code is traded at Google's token address for an id token), and Continue with email (a
 * 6-digit code sent to the address). Each ends in a call to the account server (auth/apple,
 * auth/google, auth/email/verify) whose answer carries the access token and the user; Account.Keep
 * keeps them. Busy(true/false) brackets every attempt; Failed fires when an attempt ends without a
 * sign-in and something should be said (the words show under the buttons); Succeeded fires once
 * the account holds the sign-in.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Accounts;

namespace CalneTo.App.FirstRun;

/// <summary>Apple, Google and email sign-in, ending in the account.</summary>
public sealed class SignInOptions : UserControl
{
    private static readonly HttpClient s_google = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Account _account;
    private readonly StackPanel _column = new() { Spacing = 10, MaxWidth = 360 };
    private readonly TextBlock _said;
    private CancellationTokenSource? _attempt;
    private EmailDraft? _draft;
    private bool _emailOpen;
    private string _email = "";

    /// <summary>True while an attempt runs, false when it ends.</summary>
    public event Action<bool>? Busy;
    /// <summary>An attempt ended without a sign-in, with words to show.</summary>
    public event Action? Failed;
    /// <summary>The account now holds the sign-in.</summary>
    public event Action? Succeeded;

    public SignInOptions(Account account)
    {
        _account = account;
        IsTabStop = false;
        _said = Kit.Text("", "SXCaption", "SXCoralInkBrush");
        _said.TextWrapping = TextWrapping.Wrap;
        Content = _column;
        Draw();
        Unloaded += (_, _) => _attempt?.Cancel();
    }

    private void Draw()
    {
        _column.Children.Clear();
        _column.Children.Add(Kit.Primary(SignInWords.Apple, (_, _) => _ = RunAsync(AppleAsync)));
        _column.Children.Add(Kit.Secondary(SignInWords.Google, (_, _) => _ = RunAsync(GoogleAsync)));
        if (!_emailOpen)
            _column.Children.Add(Kit.Secondary(SignInWords.Email, (_, _) => { _emailOpen = true; Draw(); }));
        else if (_draft is null)
            EmailAsk();
        else
            CodeAsk(_draft);
        _column.Children.Add(_said);
    }

    // The address, and the button that sends a code to it.
    private void EmailAsk()
    {
        var box = new TextBox { PlaceholderText = SignInWords.EmailPlaceholder, Text = _email, InputScope = Scope(InputScopeNameValue.EmailSmtpAddress) };
        AutomationProperties.SetName(box, SignInWords.EmailLabel);
        box.TextChanged += (_, _) => _email = box.Text.Trim();
        _column.Children.Add(box);
        _column.Children.Add(Kit.Primary(SignInWords.EmailMe, (_, _) => _ = RunAsync(SendCodeAsync)));
    }

    // The code sent, the box for it, and a new code once the wait is over.
    private void CodeAsk(EmailDraft draft)
    {
        _column.Children.Add(Kit.Text(SignInWords.CodeSent(draft.Email), "SXBody", "SXText2Brush"));
        _column.Children.Add(Kit.Text(SignInWords.Spam, "SXCaption", "SXText3Brush"));
        var box = new TextBox { PlaceholderText = SignInWords.CodePlaceholder, MaxLength = 12, InputScope = Scope(InputScopeNameValue.NumericPin) };
        AutomationProperties.SetName(box, SignInWords.CodePlaceholder);
        var go = Kit.Primary(SignInWords.SignIn, (_, _) => _ = RunAsync(c => VerifyAsync(draft, EmailCode.Clean(box.Text), c)));
        go.IsEnabled = false;
        box.TextChanged += (_, _) => go.IsEnabled = EmailCode.Complete(EmailCode.Clean(box.Text));
        _column.Children.Add(box);
        _column.Children.Add(go);
        int wait = EmailCode.ResendIn(draft.SentAt, DateTimeOffset.Now);
        var again = Kit.Secondary(wait > 0 ? SignInWords.SendNewIn(wait) : SignInWords.SendNew, (_, _) => _ = RunAsync(SendCodeAsync));
        again.IsEnabled = wait <= 0;
        _column.Children.Add(again);
        _column.Children.Add(Kit.Secondary(SignInWords.AnotherEmail, (_, _) => { _draft = null; Draw(); }));
    }

    private static InputScope Scope(InputScopeNameValue name) => new() { Names = { new InputScopeName(name) } };

    /// <summary>One attempt at a time: Busy around it, its problem said, success raised.</summary>
    private async Task RunAsync(Func<CancellationToken, Task<SignInProblem?>> attempt)
    {
        if (_attempt is not null) return;
        _attempt = new CancellationTokenSource();
        _said.Text = "";
        Busy?.Invoke(true);
        SignInProblem? problem;
        try { problem = await attempt(_attempt.Token); }
        catch (HttpRequestException) { problem = SignInProblem.Offline; }
        catch (OperationCanceledException) { problem = _attempt.IsCancellationRequested ? SignInProblem.Cancelled : SignInProblem.TimedOut; }
        finally { _attempt.Dispose(); _attempt = null; }
        Busy?.Invoke(false);
        if (problem == SignInProblem.None)
        {
            Succeeded?.Invoke();
            return;
        }
        // A step that needs another (the code was sent) only redraws.
        Draw();
        if (problem is { } said && SignInWords.Say(said) is { } words)
        {
            _said.Text = words;
            Failed?.Invoke();
        }
    }

    // Apple's page in its own window; its identity token and nonce go to the server.
    private async Task<SignInProblem?> AppleAsync(CancellationToken cancel)
    {
        var (reading, nonce) = await AppleSignInWindow.SignInAsync(cancel);
        if (reading is not { Outcome: AppleWeb.Outcome.Answer, Answer: { } answer })
            return reading.Outcome == AppleWeb.Outcome.Cancelled ? SignInProblem.Cancelled : SignInProblem.NotConfirmed;
        return await TradeAsync("auth/apple", new JsonObject
        {
            ["identity_token"] = answer.IdentityToken,
            ["authorization_code"] = answer.AuthorizationCode,
            ["nonce"] = nonce,
            ["full_name"] = answer.FullName,
            ["email"] = answer.Email,
        });
    }

    // Google's page in the browser, answered to a loopback listener; the code becomes an id token.
    private async Task<SignInProblem?> GoogleAsync(CancellationToken cancel)
    {
        using var loopback = GoogleLoopback.Open();
        var google = GoogleDesktop.CalneTo;
        var attempt = google.Begin(loopback.Port);
        if (!await Windows.System.Launcher.LaunchUriAsync(attempt.Url)) return SignInProblem.Failed;
        _said.Text = SignInWords.InBrowser;
        var answer = await loopback.WaitAsync(attempt, SignInWords.BrowserPage, cancel);
        if (answer is not { Outcome: GoogleDesktop.Outcome.Code, Code: { } code })
            return answer is null ? SignInProblem.TimedOut
                : answer.Value.Outcome == GoogleDesktop.Outcome.Cancelled ? SignInProblem.Cancelled : SignInProblem.NotConfirmed;

        // The audience is asked for first; a 400 to that asks once more without it.
        bool withAudience = true;
        while (true)
        {
            using var sent = await s_google.PostAsync(GoogleDesktop.TokenUrl,
                new FormUrlEncodedContent(google.TokenForm(code, attempt, withAudience)), cancel);
            if (google.AskAgainWithoutAudience((int)sent.StatusCode, withAudience)) { withAudience = false; continue; }
            if (!sent.IsSuccessStatusCode) return SignInProblem.NotConfirmed;
            if (GoogleDesktop.IdToken(await sent.Content.ReadAsStringAsync(cancel)) is not { } idToken)
                return SignInProblem.NotConfirmed;
            return await TradeAsync("auth/google", new JsonObject { ["id_token"] = idToken });
        }
    }

    // A 6-digit code to the address.
    private async Task<SignInProblem?> SendCodeAsync(CancellationToken cancel)
    {
        string email = (_draft?.Email ?? _email).Trim();
        if (!EmailCode.LooksLikeEmail(email)) return SignInProblem.InvalidEmail;
        var answer = await _account.CallAsync((api, _) => api.PostAsync("auth/email/start", new JsonObject { ["email"] = email }));
        if (answer is null) return SignInProblem.Offline;
        if (!answer.Ok) return SignInAnswers.Of((int)answer.Status, answer.Error);
        _draft = new EmailDraft(email, DateTimeOffset.Now);
        return null;
    }

    // The code back to the server, within its life.
    private async Task<SignInProblem?> VerifyAsync(EmailDraft draft, string code, CancellationToken cancel)
    {
        if (!draft.Live(DateTimeOffset.Now)) return SignInProblem.CodeExpired;
        return await TradeAsync("auth/email/verify", new JsonObject { ["email"] = draft.Email, ["code"] = code });
    }

    /// <summary>The provider's proof to the account server; its token and user go to the account.</summary>
    private async Task<SignInProblem> TradeAsync(string path, JsonObject body)
    {
        var answer = await _account.CallAsync((api, _) =>
        {
            body["device"] = api.DeviceInfo();
            return api.PostAsync(path, body);
        });
        if (answer is null) return SignInProblem.Offline;
        if (!answer.Ok) return SignInAnswers.Of((int)answer.Status, answer.Error);
        var json = answer.Json;
        if ((json?["access_token"] ?? json?["token"])?.GetValue<string>() is not { Length: > 0 } token)
            return SignInProblem.Failed;
        var user = json?["user"];
        _account.Keep(token, new AccountUser(user?["id"]?.ToString(), user?["name"]?.GetValue<string>(),
            user?["email"]?.GetValue<string>(), user?["is_guest"]?.GetValue<bool>() ?? false));
        return SignInProblem.None;
    }
}
