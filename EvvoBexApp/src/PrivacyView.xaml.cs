using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Net.Http;
using System.Text.Json;
using EvvoBex.Shared;
using System.Windows.Media.Animation;
namespace EvvoBex.App
{
    public partial class PrivacyView : UserControl
    {
        public PrivacyView() { InitializeComponent(); }

        private void OnGetStartedClick(object sender, MouseButtonEventArgs e)
        {
            // The Border isn't a Button, so we don't get a free Enabled/Click
            // binding; gate the click here by hand against the checkbox state.
            if (PrivacyCheckbox.IsChecked != true) return;
            if (DataContext is AppViewModel vm) vm.AcceptPrivacy();
        }

        private void OnHyperlinkClick(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it
            // the launch treats the link as an executable path and fails.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the Hyperlink from also trying to navigate inside
            // the control.
            e.Handled = true;
        }
    }
}
