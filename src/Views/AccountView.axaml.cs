/*
 * Drives the account tab's switch between the login, register, email-code and subscription panels,
 * talking to the server only through ApiClient. The login, register and verify handlers each run
 * inside WithBusy and end in ShowSubscription, which records the account in _account, fills the
 * subscription text and starts a device-list reload. RestoreSessionAsync runs at construction, on
 * every attach to the visual tree and on each 60-second timer tick, so the shown state follows the
 * server without user action. The register step stores the email in _pendingEmail for the later
 * verify step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalraRen.Desktop.Core;

namespace GalraRen.Desktop.Views;

/// <summary>
/// Account tab: log in / register / verify email, and once signed in — subscription status
/// and device management (list + unbind). Payment is left to the website.
/// </summary>
public partial class AccountView : UserControl
{
    /// <summary>Raised after the user logs out.</summary>
    public event EventHandler? LoggedOut;
    /// <summary>Raised whenever a signed-in account is shown so the shell can refresh.</summary>
    public event EventHandler? LoggedIn;

    /// <summary>
    /// The field initializer for _refreshTimer runs before this body, so the timer already exists
    /// when Start is called.
    /// </summary>
    public AccountView()
    {
        // The named controls used below are only available after InitializeComponent has run.
        InitializeComponent();
        
        // Check if the user is already logged in when starting the client
        _ = RestoreSessionAsync();
        
        // Each tick calls ShowSubscription again when still signed in, which also reloads devices
        // and raises LoggedIn every 60 seconds.
        _refreshTimer.Tick += async (_, _) => await RestoreSessionAsync();
        _refreshTimer.Start();
        AttachedToVisualTree += (_, _) => _ = RestoreSessionAsync();
    }

    /// <summary>
    /// A null result only returns to the login panel if an account was shown before. On first start
    /// with no session the current panel stays as it is.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        var account = await ApiClient.GetMeAsync();
        if (account != null)
        {
            ShowSubscription(account);
        }
        else if (_account != null)
        {
            _account = null;
            ShowPanel(LoginPanel);
        }
    }

    private AccountInfo? _account;

    private string _pendingEmail = "";

    /// <summary>
    /// Periodically refreshes subscription state, so a purchase completed on the website
    /// is reflected without the user restarting or re-logging.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(60),
    };

    // ---------------- Login / register / verify ----------------

    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        var email = LoginEmailInput.Text?.Trim() ?? "";
        var password = LoginPasswordInput.Text ?? "";

        // Only the email is trimmed. The password is passed exactly as typed, so a password of
        // only spaces counts as non-empty.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            ShowError(LoginError, "Введите почту и пароль");
            return;
        }

        LoginError.IsVisible = false;
        // An indeterminate checkbox (null) is treated as "remember me".
        var remember = RememberMeCheckbox.IsChecked ?? true;
        await WithBusy(LoginButton, "Входим…", async () =>
        {
            try
            {
                var account = await ApiClient.LoginAsync(email, password, remember);
                ShowSubscription(account);
            }
            catch (ApiException exc)
            {
                ShowError(LoginError, exc.Message);
            }
        });
    }

    private async void OnRegisterClick(object? sender, RoutedEventArgs e)
    {
        var email = RegisterEmailInput.Text?.Trim() ?? "";
        var password = RegisterPasswordInput.Text ?? "";

        // The length check counts characters, not bytes: a 7-character password is rejected here,
        // and an 8-character one goes to the server.
        if (string.IsNullOrWhiteSpace(email) || password.Length < 8)
        {
            ShowError(RegisterError, "Введите почту и пароль не короче 8 символов");
            return;
        }

        RegisterError.IsVisible = false;
        await WithBusy(RegisterButton, "Отправляем код…", async () =>
        {
            try
            {
                await ApiClient.RegisterAsync(email, password);
                // The email is kept only after the server accepts the registration. OnVerifyClick
                // sends this value with the code, so the code panel depends on this step having
                // run first.
                _pendingEmail = email;
                CodeHintText.Text = $"Код отправлен на {email}. Он действует 10 минут.";
                CodeInput.Text = "";
                CodeError.IsVisible = false;
                ShowPanel(CodePanel);
            }
            catch (ApiException exc)
            {
                ShowError(RegisterError, exc.Message);
            }
        });
    }

    private async void OnVerifyClick(object? sender, RoutedEventArgs e)
    {
        CodeError.IsVisible = false;
        await WithBusy(VerifyButton, "Проверяем…", async () =>
        {
            try
            {
                // On failure the code panel stays open, so the user can retry with the same stored
                // email.
                var account = await ApiClient.VerifyEmailAsync(_pendingEmail, CodeInput.Text?.Trim() ?? "");
                ShowSubscription(account);
            }
            catch (ApiException exc)
            {
                ShowError(CodeError, exc.Message);
            }
        });
    }

    private void OnShowRegisterClick(object? sender, RoutedEventArgs e) => ShowPanel(RegisterPanel);

    private void OnShowLoginClick(object? sender, RoutedEventArgs e) => ShowPanel(LoginPanel);

    /// <summary>
    /// UseShellExecute is set so the OS hands the URL to the default browser instead of trying to
    /// run it as an executable.
    /// </summary>
    private static void OpenSite(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://account-portal.example{path}")
        {
            UseShellExecute = true,
        });

    private void OnForgotClick(object? sender, RoutedEventArgs e) => OpenSite("/forgot");

    private void OnPayClick(object? sender, RoutedEventArgs e) => OpenSite("/checkout");

    private async void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        // The server logout is awaited before any local state is cleared. Clearing _account first
        // keeps a timer tick from treating this as a lost session.
        await ApiClient.LogoutAsync();
        _account = null;
        LoginEmailInput.Text = "";
        LoginPasswordInput.Text = "";
        RegisterEmailInput.Text = "";
        RegisterPasswordInput.Text = "";
        CodeInput.Text = "";
        // The device rows are removed so the next account does not see the previous one's devices
        // before its own list loads.
        DevicesList.Children.Clear();
        ShowPanel(LoginPanel);
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Runs an async action with the button disabled and a "busy" label, restoring both after.</summary>
    private static async Task WithBusy(Button button, string busyText, Func<Task> action)
    {
        // The original content is captured before it is replaced, so the finally block can put it
        // back even when the action throws.
        var original = button.Content;
        button.IsEnabled = false;
        button.Content = busyText;
        try
        {
            await action();
        }
        finally
        {
            button.IsEnabled = true;
            button.Content = original;
        }
    }

    /// <summary>
    /// Hides every panel except the one passed in. Passing SubscriptionPanel toggles its scroll
    /// container, SubscriptionScroll. Any other control hides all four.
    /// </summary>
    private void ShowPanel(Control panel)
    {
        LoginPanel.IsVisible = panel == LoginPanel;
        RegisterPanel.IsVisible = panel == RegisterPanel;
        CodePanel.IsVisible = panel == CodePanel;
        SubscriptionScroll.IsVisible = panel == SubscriptionPanel;
    }

    private static void ShowError(TextBlock target, string message)
    {
        target.Text = message;
        target.IsVisible = true;
    }

    // ---------------- Subscription + devices ----------------

    private void ShowSubscription(AccountInfo account)
    {
        _account = account;
        ShowPanel(SubscriptionPanel);
        AccountEmailText.Text = account.Email;

        var sub = account.Subscription;
        if (sub == null)
        {
            SubStatusText.Text = "Подписка не оформлена";
            SubBadgeText.Text = "Нет";
            SubExpiryText.Text = "";
            SubLimitsText.Text = "";
            PayButton.Content = "Оформить";
        }
        else
        {
            // Any status other than "expired" or "trial" is shown as active. For example, an
            // unknown status string gets the active label and the renew button text.
            var expired = sub.Status == "expired";
            SubStatusText.Text = expired ? "Подписка истекла"
                : sub.Status == "trial" ? "Пробный период"
                : "Активна";
            SubBadgeText.Text = expired ? "Истекла"
                : sub.Status == "trial" ? "Пробный"
                : "Активна";
            SubExpiryText.Text = $"До {sub.ExpiresAt.LocalDateTime:d MMMM yyyy}";

            var extras = "";
            // Extras are added only when positive. ExtraDevices 2 with ExtraTrafficGb 0 adds a
            // single " · +2 …" segment after the base limits.
            if (sub.ExtraDevices > 0) extras += $" · +{sub.ExtraDevices} устройств докуплено";
            if (sub.ExtraTrafficGb > 0) extras += $" · +{sub.ExtraTrafficGb} ГБ докуплено";
            SubLimitsText.Text = $"{sub.Allowance.Devices} устройства · {sub.Allowance.TrafficGb} ГБ/мес{extras}";

            // An expired or trial subscription gets the pay label; only an active one gets the
            // renew label.
            PayButton.Content = expired || sub.Status == "trial" ? "Оплатить" : "Продлить";
        }

        // A default CreatedAt is treated as missing and blanks the line. The tariff length is
        // added only with a subscription whose PeriodMonths is above zero.
        AccountMetaText.Text = account.CreatedAt == default
            ? ""
            : $"Регистрация: {account.CreatedAt.LocalDateTime:d MMMM yyyy}"
                + (sub != null && sub.PeriodMonths > 0 ? $" · тариф на {sub.PeriodMonths} мес" : "");

        // The device list loads in the background, so the subscription panel is already visible
        // while devices are still being fetched.
        _ = RefreshDevicesAsync();
        LoggedIn?.Invoke(this, EventArgs.Empty);
    }

    private async Task RefreshDevicesAsync()
    {
        DevicesResponse devices;
        try
        {
            devices = await ApiClient.GetDevicesAsync();
        }
        catch (ApiException)
        {
            // On an ApiException the rows and footer are left untouched.
            return; // Leave whatever was shown before; account state above is still valid.
        }

        // The rows are rebuilt from scratch, so a removed device disappears once the reload after
        // its unbind finishes.
        DevicesList.Children.Clear();
        foreach (var device in devices.Devices ?? [])
        {
            // Removal is allowed per account, not per device: with RemovalsLeft at 0 every row's
            // button starts disabled.
            DevicesList.Children.Add(BuildDeviceRow(device, devices.RemovalsLeft > 0));
        }

        // A null device array counts as 0 in the footer, matching the empty list built above.
        DevicesFooterText.Text =
            $"{devices.Devices?.Length ?? 0} из {devices.Limit} устройств · осталось {devices.RemovalsLeft} отвязок в этом месяце";
    }

    private Border BuildDeviceRow(DeviceView device, bool canRemove)
    {
        // Blank parts are dropped before joining. Platform "Windows", an empty OsVersion and App
        // "x" give "Windows · x".
        var detail = string.Join(" · ",
            new[] { device.Platform, device.OsVersion, device.App }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // The label column takes the remaining width; the button column is sized to its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var labels = new StackPanel { Spacing = 2 };
        labels.Children.Add(new TextBlock
        {
            Text = device.Name,
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse("#E7EAF0"),
        });
        labels.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11,
            Foreground = Avalonia.Media.Brush.Parse("#8B93A3"),
        });
        grid.Children.Add(labels);
        Grid.SetColumn(labels, 0);

        var removeButton = new Button
        {
            Content = "Отвязать",
            Padding = new Avalonia.Thickness(10, 4),
            FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsEnabled = canRemove,
        };
        removeButton.Click += async (_, _) =>
        {
            // Disabling the button first stops repeated clicks while the request is pending.
            removeButton.IsEnabled = false;
            try
            {
                await ApiClient.RemoveDeviceAsync(device.Hwid);
                // On success this whole row is replaced by the rebuild, so its button is not
                // re-enabled here.
                await RefreshDevicesAsync();
            }
            catch (ApiException)
            {
                // On failure the button returns to the canRemove value captured when the row was
                // built, not a fresh server count.
                removeButton.IsEnabled = canRemove;
            }
        };
        grid.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 1);

        return new Border
        {
            Classes = { "card" },
            Padding = new Avalonia.Thickness(12, 10),
            Child = grid,
        };
    }
}
