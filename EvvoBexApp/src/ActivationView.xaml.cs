/*
 * Takes a 16-character activation code, formats it while the user types into dash-separated groups
 * of four, and submits it through the AppViewModel. Whenever the control becomes visible it shows
 * any pending ActivationMessage from the view model as an error. The click handler checks the
 * length, disables the button during the call and shows any exception's message.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace EvvoBex.App;

public partial class ActivationView : UserControl
{
    /// <summary>
    /// Set while OnCodeTextChanged rewrites CodeBox.Text; that write raises TextChanged again, and
    /// the nested call returns at once instead of reformatting forever.
    /// </summary>
    private bool _isFormatting;

    public ActivationView()
    {
        InitializeComponent();
        CodeBox.TextChanged += OnCodeTextChanged;

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && DataContext is AppViewModel vm)
            {
                if (!string.IsNullOrEmpty(vm.ActivationMessage))
                {
                    ErrorText.Text = vm.ActivationMessage;
                    ErrorText.Visibility = Visibility.Visible;
                }
            }
        };
    }

    private void OnCodeTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFormatting) return;
        _isFormatting = true;

        var raw = CodeBox.Text.ToUpper();
        // Keeps only letters and digits, up to 16 of them, so spaces, dashes or punctuation in a
        // pasted code are dropped before grouping.
        var clean = new string(raw.Where(c => char.IsLetterOrDigit(c)).Take(16).ToArray());

        // Format as XXXX-XXXX-XXXX-XXXX
        var groups = System.Linq.Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(i => clean.Substring(i * 4, Math.Min(4, clean.Length - i * 4)));
        // The group count rounds up: 10 clean characters give (10+3)/4 = 3 groups of 4, 4 and 2,
        // so "ABCDEFGHIJ" becomes "ABCD-EFGH-IJ".
        var formatted = string.Join("-", groups);

        CodeBox.Text = formatted;
        // Setting Text moves the caret, so it is put back at the end to let typing continue.
        CodeBox.CaretIndex = formatted.Length;

        // Dim and disable the activate button until the code is complete
        ActivateBtn.Opacity = clean.Length >= 16 ? 1 : 0.4;
        // With hit testing off, clicks pass through the button until all 16 characters are
        // present.
        ActivateBtn.IsHitTestVisible = clean.Length >= 16;

        _isFormatting = false;
    }

    private async void OnActivateClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var code = CodeBox.Text.Trim();

        // The formatted text has up to three dashes, so they are removed before the length is
        // checked.
        if (code.Replace("-", "").Length < 16)
        {
            ErrorText.Text = "Enter a valid 16-character activation code";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        if (DataContext is not AppViewModel vm) return;

        ActivateBtn.IsHitTestVisible = false;
        ActivateBtn.Opacity = 0.4;
        ActivateBtnText.Text = "Activating…";
        ErrorText.Visibility = Visibility.Collapsed;

        try
        {
            // The code still contains its dashes here; ApiClient only uppercases it and removes
            // spaces.
            await vm.ActivateAsync(code);
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // This runs in finally, so the button is enabled and relabelled again after both
            // success and failure.
            ActivateBtn.IsHitTestVisible = true;
            ActivateBtn.Opacity = 1;
            ActivateBtnText.Text = "Get Started";
        }
    }

    private void OnForgotPasswordClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://portal.vpn-service.example/forgot") { UseShellExecute = true });
    }

    private void OnSignUpClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://portal.vpn-service.example/signup") { UseShellExecute = true });
    }
}
