using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalraRen.Desktop.Core;
using GalraRen.Desktop.Views;
using Xunit;
using static GalraRen.Desktop.Tests.Ui;

namespace GalraRen.Desktop.Tests;

/// <summary>The Account tab against the portal stand-in that TestApp starts.</summary>
public class AccountViewTests
{
    /// <summary>
    /// The one password for every existing account used below; the portal compares it exactly with
    /// the stored Password.
    /// </summary>
    private const string Password = "password123";

    [AvaloniaFact]
    public async Task Login_ShowsErrors_ThenTheAccount()
    {
        // Drops any token a previous test left, so GetMeAsync returns null without a request and
        // the view has no session to restore.
        await ApiClient.LogoutAsync();
        var view = Show(new AccountView());
        var error = view.Named<TextBlock>("LoginError");

        Click(view.Named<Button>("LoginButton"));
        // The text differs from the portal's messages and is checked without waiting, so the view
        // rejects empty fields itself before calling the portal.
        Assert.Equal("Введите почту и пароль", error.Text);

        view.Named<TextBox>("LoginEmailInput").Text = "active@example.com";
        view.Named<TextBox>("LoginPasswordInput").Text = "wrong-password";
        Click(view.Named<Button>("LoginButton"));
        // The portal answers 401 with this text, and SendAsync carries the portal's own error text
        // into the ApiException the view shows.
        await Until(() => error.Text == "Неверная почта или пароль");

        view.Named<TextBox>("LoginPasswordInput").Text = Password;
        // The closing assertion expects no saved session, so after this click remember is off.
        Click(view.Named<CheckBox>("RememberMeCheckbox"));
        Click(view.Named<Button>("LoginButton"));
        await Until(() => view.Named<ScrollViewer>("SubscriptionScroll").IsVisible);
        Assert.Equal("active@example.com", view.Named<TextBlock>("AccountEmailText").Text);
        Assert.Equal("Активна", view.Named<TextBlock>("SubStatusText").Text);
        // SignInAsync with remember false deletes the session file, which also removes any token
        // an earlier test remembered.
        Assert.Null(SessionStore.Load());
    }

    [AvaloniaFact]
    public async Task RememberedSession_IsRestoredByANewView()
    {
        // Remembering writes the token through SessionStore; the new view then finds the session
        // through the shared static token and skips the login panel.
        await ApiClient.LoginAsync("active@example.com", Password, remember: true);
        Assert.NotNull(SessionStore.Load());

        var view = Show(new AccountView());
        await Until(() => view.Named<TextBlock>("AccountEmailText").Text == "active@example.com");
        Assert.False(view.Named<Border>("LoginPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task Register_ThenCode_StartsTheTrial()
    {
        await ApiClient.LogoutAsync();
        var view = Show(new AccountView());
        Click(view.ButtonWith("Создать аккаунт"));
        Assert.True(view.Named<Border>("RegisterPanel").IsVisible);
        view.Named<TextBox>("RegisterEmailInput").Text = "new@example.com";
        view.Named<TextBox>("RegisterPasswordInput").Text = "short";
        Click(view.Named<Button>("RegisterButton"));
        // Five characters fail the view's own length check, whose message differs from the
        // portal's, so no register call is sent.
        Assert.Equal("Введите почту и пароль не короче 8 символов", view.Named<TextBlock>("RegisterError").Text);

        view.Named<TextBox>("RegisterPasswordInput").Text = "long-enough";
        // The portal accepts this only while no verified account has the address, replaces any
        // pending one, stores a fresh 6-digit code and answers 204.
        Click(view.Named<Button>("RegisterButton"));
        await Until(() => view.Named<Border>("CodePanel").IsVisible);

        var codeError = view.Named<TextBlock>("CodeError");
        view.Named<TextBox>("CodeInput").Text = "abcdef";
        Click(view.Named<Button>("VerifyButton"));
        // A code other than the stored one, or one older than ten minutes, gets 400; only
        // CodeError's visibility is checked, not its text.
        await Until(() => codeError.IsVisible);

        // MailedCode takes the code from the state file, which the portal saves right after each
        // registration.
        view.Named<TextBox>("CodeInput").Text = MailedCode("new@example.com");
        Click(view.Named<Button>("VerifyButton"));
        await Until(() => view.Named<ScrollViewer>("SubscriptionScroll").IsVisible);
        // Verification starts a one-day "trial" subscription with 3 devices and 100 GB and signs
        // the account in at once.
        Assert.Equal("Пробный период", view.Named<TextBlock>("SubStatusText").Text);
        Assert.Equal("Пробный", view.Named<TextBlock>("SubBadgeText").Text);
        Assert.Equal("Оплатить", view.Named<Button>("PayButton").Content);
    }

    [AvaloniaFact]
    public async Task SubscriptionCard_FollowsTheStatus()
    {
        var view = await SignedIn("active@example.com");
        Assert.Equal(("Активна", "Активна", "Продлить"), Card(view));
        // This line means the active account has an allowance of 3 devices and 100 GB, plus 2
        // extra devices and 50 extra GB.
        Assert.Equal("3 устройства · 100 ГБ/мес · +2 устройств докуплено · +50 ГБ докуплено", view.Named<TextBlock>("SubLimitsText").Text);
        Assert.StartsWith("Регистрация: ", view.Named<TextBlock>("AccountMetaText").Text);
        Assert.EndsWith(" · тариф на 6 мес", view.Named<TextBlock>("AccountMetaText").Text);

        view = await SignedIn("expired@example.com");
        // The portal reports "expired" for any subscription whose ExpiresAt has passed, whatever
        // status the file stores.
        Assert.Equal(("Подписка истекла", "Истекла", "Оплатить"), Card(view));
        Assert.Equal("", view.Named<TextBlock>("AccountMetaText").Text);

        view = await SignedIn("none@example.com");
        // This account has no subscription at all, which the card shows with the Оформить button.
        Assert.Equal(("Подписка не оформлена", "Нет", "Оформить"), Card(view));
    }

    [AvaloniaFact]
    public async Task Devices_UnbindUsesARemoval_ThenButtonsAreDisabled()
    {
        var view = await SignedIn("devices@example.com");
        var list = view.Named<StackPanel>("DevicesList");
        var footer = view.Named<TextBlock>("DevicesFooterText");
        await Until(() => list.Children.Count == 2);
        // The footer lists the devices, then the limit (Allowance.Devices + ExtraDevices, here 3),
        // then RemovalsLeft (here 1).
        Assert.Equal("2 из 3 устройств · осталось 1 отвязок в этом месяце", footer.Text);

        Click(list.Children[0].ButtonWith("Отвязать"));
        // DELETE /devices/{hwid} removes the device and lowers RemovalsLeft from 1 to 0; any
        // further delete would get 409.
        await Until(() => list.Children.Count == 1);
        Assert.Equal("1 из 3 устройств · осталось 0 отвязок в этом месяце", footer.Text);
        Assert.False(list.Children[0].ButtonWith("Отвязать").IsEnabled);

        // The portal sends no device list for this account.
        view = await SignedIn("none@example.com");
        // With no subscription the limit is 0, and RemovalsLeft keeps its default of 3.
        await Until(() => view.Named<TextBlock>("DevicesFooterText").Text == "0 из 0 устройств · осталось 3 отвязок в этом месяце");
    }

    [AvaloniaFact]
    public async Task Logout_ReturnsToLogin_AndRaisesLoggedOut()
    {
        var view = await SignedIn("active@example.com", remember: true);
        var raised = false;
        view.LoggedOut += (_, _) => raised = true;
        // Filled in so the test can check that logging out clears the login form.
        view.Named<TextBox>("LoginEmailInput").Text = "active@example.com";

        Click(view.ButtonWith("Выйти"));
        await Until(() => raised);
        Assert.True(view.Named<Border>("LoginPanel").IsVisible);
        Assert.Equal("", view.Named<TextBox>("LoginEmailInput").Text);
        // LogoutAsync forgets the token and the session file even when the portal call fails, so
        // GetMeAsync returns null without a request.
        Assert.Null(await ApiClient.GetMeAsync());
        Assert.Null(SessionStore.Load());
    }

    [AvaloniaFact]
    public async Task ApiClient_WithoutThePortal_ThrowsApiException_AndGetMeReturnsNull()
    {
        // A token is needed here; without one, GetMeAsync would return null before sending
        // anything and would not test the connection failure.
        await ApiClient.LoginAsync("active@example.com", Password, remember: false);
        var portal = Environment.GetEnvironmentVariable("GALRAREN_API_URL");
        // BaseUrl reads the variable on every call. A free port with no listener makes each call
        // throw HttpRequestException, which SendAsync logs and turns into the no-connection
        // message.
        Environment.SetEnvironmentVariable("GALRAREN_API_URL", $"http://127.0.0.1:{TestApp.FreePort()}/api");
        try
        {
            var e = await Assert.ThrowsAsync<ApiException>(ApiClient.GetDevicesAsync);
            Assert.Contains("Нет соединения", e.Message);
            Assert.Null(await ApiClient.GetMeAsync());
            Assert.Contains(LogStore.Snapshot(), line => line.StartsWith("[api] GET /devices"));
        }
        finally
        {
            // Restored because the variable is process-wide and the other tests need the real
            // portal address.
            Environment.SetEnvironmentVariable("GALRAREN_API_URL", portal);
        }
    }

    /// <summary>
    /// Signs in before the view is created, then waits for the email to appear as the sign that the
    /// account has loaded.
    /// </summary>
    private static async Task<AccountView> SignedIn(string email, bool remember = false)
    {
        await ApiClient.LoginAsync(email, Password, remember);
        var view = Show(new AccountView());
        await Until(() => view.Named<TextBlock>("AccountEmailText").Text == email);
        return view;
    }

    /// <summary>
    /// Returns the status text, the badge text and the pay button's caption together, so one
    /// assertion covers the whole card.
    /// </summary>
    private static (string?, string?, object?) Card(AccountView view) => (
        view.Named<TextBlock>("SubStatusText").Text,
        view.Named<TextBlock>("SubBadgeText").Text,
        view.Named<Button>("PayButton").Content);

    /// <summary>The code the portal "mailed": it keeps it in its state file.</summary>
    private static string MailedCode(string email)
    {
        // The portal writes with web JSON defaults, hence the camel-case "accounts", "email" and
        // "code"; First throws when the address is absent.
        using var state = JsonDocument.Parse(File.ReadAllText(TestApp.PortalState));
        return state.RootElement.GetProperty("accounts").EnumerateArray()
            .First(a => a.GetProperty("email").GetString() == email).GetProperty("code").GetString()!;
    }
}
