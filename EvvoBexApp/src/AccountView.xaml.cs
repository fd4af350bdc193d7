/*
 * Shows the account's subscription expiry and passes this control's mouse clicks on to the
 * AppViewModel held in DataContext. On each Loaded event it fetches the account status if none is
 * loaded yet, draws the expiry text, and subscribes to the view model's PropertyChanged so later
 * AccountStatus changes redraw it. The protocol handlers pass string mode values to
 * SetTransportModeCommand. The subscription handler opens the web portal and prefers a login-token
 * path from the API. Sign-out asks for confirmation before calling LogoutAsync.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvvoBex.App;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();

        // The control loads each time its tab is shown; the PropertyChanged handler is added once.
        this.Loaded += async (_, _) =>
        {
            if (DataContext is AppViewModel vm)
            {
                // Status is fetched only while it is null, so later visits to the tab reuse what
                // is already loaded.
                if (vm.AccountStatus == null)
                    await vm.LoadAccountAsync();

                UpdateExpires();

                // Loaded fires on every visit to the tab, so removing first leaves exactly one
                // subscription; removing a handler that was never attached does nothing.
                vm.PropertyChanged -= OnViewModelPropertyChanged;
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        };
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(AppViewModel.AccountStatus))
            UpdateExpires();
    }

    private void UpdateExpires()
    {
        // With no view model or no status yet, the text is left unchanged; the PropertyChanged
        // handler calls this again once AccountStatus is set.
        if (DataContext is not AppViewModel vm || vm.AccountStatus == null) return;

        if (vm.IsSubscriptionExpired)
        {
            ExpiresText.Text = "Expired";
            ExpiresText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
        }
        else
        {
            try
            {
                // ExpiresAt is a string; after parsing, LocalDateTime converts it to the user's
                // time zone, and the format gives an abbreviated month, a day with no leading zero
                // and a four-digit year.
                var expires = DateTimeOffset.Parse(vm.AccountStatus.ExpiresAt);
                ExpiresText.Text = expires.LocalDateTime.ToString("MMM d, yyyy");
            }
            catch
            {
                // If the string cannot be parsed, it is shown exactly as received.
                ExpiresText.Text = vm.AccountStatus.ExpiresAt;
            }
            // The theme brush is set again here so a status that changes from expired back to
            // active loses the expired color.
            ExpiresText.Foreground = (Brush)FindResource("TextBrush");
        }
    }

    private void OnProtocolAutoClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each protocol handler sends its own fixed string, from "0" to "3", as the command
        // parameter.
        if (DataContext is AppViewModel vm) vm.SetTransportModeCommand.Execute("0");
    }
    private void OnProtocolStealthClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is AppViewModel vm) vm.SetTransportModeCommand.Execute("1");
    }
    private void OnProtocolSpeedClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is AppViewModel vm) vm.SetTransportModeCommand.Execute("2");
    }
    private void OnProtocolRealityClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is AppViewModel vm) vm.SetTransportModeCommand.Execute("3");
    }

    private async void OnManageSubscriptionClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // This fallback is opened when there is no view model or the token request throws; the
        // empty catch keeps the fallback in that case.
        var url = "https://portal.vpn-service.example/account";
        try
        {
            if (DataContext is AppViewModel vm)
            {
                var res = await vm.Api.GetAccountLoginTokenAsync();
                // res.Url is appended directly to the portal host, so it must be a path that
                // starts after the host.
                url = "https://portal.vpn-service.example" + res.Url;
            }
        }
        catch { }
        // UseShellExecute must be true for the URL to open in the default browser, because .NET
        // Core defaults it to false.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OnContactSupportClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("mailto:support@vpn-service.example") { UseShellExecute = true });
    }

    private async void OnLogoutClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            "This will deactivate this device from your subscription. Continue?",
            "Sign Out", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Only Yes continues; No or closing the dialog leaves the device signed in.
        if (result == MessageBoxResult.Yes)
        {
            if (DataContext is AppViewModel vm)
                await vm.LogoutAsync();
        }
    }
}
