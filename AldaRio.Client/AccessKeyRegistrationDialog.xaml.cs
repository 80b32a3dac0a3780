using System.Windows;

namespace AldaRio.Client;

internal partial class AccessKeyRegistrationDialog : Window
{
    private readonly Func<string, CancellationToken, Task<ClientRegistrationResponse>> _register;
    private readonly Func<string, CancellationToken, Task<ClientRegistrationResponse>> _resend;
    private readonly Action<string> _openUrl;
    private readonly CancellationTokenSource _closingCts = new();
    private string _actionUrl = string.Empty;

    /// <summary>
    /// Network work is delegated to the supplied callbacks. Their token is cancelled when the
    /// window closes.
    /// </summary>
    public AccessKeyRegistrationDialog(
        string? lastEmail,
        Func<string, CancellationToken, Task<ClientRegistrationResponse>> register,
        Func<string, CancellationToken, Task<ClientRegistrationResponse>> resend,
        Action<string> openUrl)
    {
        _register = register;
        _resend = resend;
        _openUrl = openUrl;
        InitializeComponent();
        ClientUiLocalizer.Apply(this);
        EmailTextBox.Text = lastEmail ?? string.Empty;
        CurrentEmail = EmailTextBox.Text.Trim();
        // Cancelling on close aborts a pending request. SendAsync then returns without touching
        // the closed window's controls.
        Closed += (_, _) => _closingCts.Cancel();
    }

    public string CurrentEmail { get; private set; }

    /// <summary>
    /// SendAsync catches its own exceptions, so none escape this async void handler.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        await SendAsync(_register);
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        await SendAsync(_resend);
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_actionUrl))
        {
            _openUrl(_actionUrl);
        }
    }

    private async Task SendAsync(Func<string, CancellationToken, Task<ClientRegistrationResponse>> request)
    {
        var email = EmailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            StatusText.Text = ClientLocalization.Translate("Enter an e-mail address first.");
            return;
        }

        CurrentEmail = email;
        SetBusy(true);
        StatusText.Text = ClientLocalization.Translate("Sending request...");
        try
        {
            var response = await request(email, _closingCts.Token);
            // Busy is cleared before the response is applied, so the server's CanResend decides
            // the final state of the resend button.
            SetBusy(false);
            // A non-blank e-mail from the server replaces the one the user typed.
            CurrentEmail = string.IsNullOrWhiteSpace(response.Email) ? email : response.Email.Trim();
            EmailTextBox.Text = CurrentEmail;
            StatusText.Text = response.Message;
            _actionUrl = response.ActionUrl?.Trim() ?? string.Empty;
            OpenLinkButton.Visibility = string.IsNullOrWhiteSpace(_actionUrl) ? Visibility.Collapsed : Visibility.Visible;
            ResendButton.IsEnabled = response.CanResend;
        }
        catch (OperationCanceledException) when (_closingCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            SetBusy(false);
            StatusText.Text = ex.Message;
        }
    }

    private void SetBusy(bool busy)
    {
        RegisterButton.IsEnabled = !busy;
        ResendButton.IsEnabled = !busy;
        EmailTextBox.IsEnabled = !busy;
    }
}
