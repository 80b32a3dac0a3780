using System.Windows;
using System.Windows.Threading;

namespace AldaRio.Client;

public partial class AgreementConfirmationDialog : Window
{
    private readonly ClientAgreementPromptContext _prompt;
    private readonly DispatcherTimer? _autoCloseTimer;
    private int _secondsLeft;

    public AgreementConfirmationDialog(ClientAgreementPromptContext prompt)
    {
        _prompt = prompt;
        InitializeComponent();
        ClientUiLocalizer.Apply(this);
        RevisionText.Text = prompt.PublishedAtUtc.HasValue
            ? ClientLocalization.Format("Agreement revision {0}, published {1:u}", prompt.RevisionLabel, prompt.PublishedAtUtc.Value)
            : ClientLocalization.Format("Agreement revision {0}", prompt.RevisionLabel);
        MessageText.Text = prompt.Message;
        DeadlineText.Text = prompt.GraceDeadlineUtc.HasValue
            ? ClientLocalization.Format("Confirmation is required before {0:u}.", prompt.GraceDeadlineUtc.Value)
            : string.Empty;
        // Markdown is preferred. When it is blank, the HTML is shown as raw text.
        AgreementTextBox.Text = string.IsNullOrWhiteSpace(prompt.Markdown) ? prompt.Html : prompt.Markdown;
        DeferButton.Visibility = prompt.CanDefer ? Visibility.Visible : Visibility.Collapsed;

        // The countdown runs only for a positive AutoCloseSeconds. Zero or below means the dialog
        // never closes itself.
        if (prompt.AutoCloseSeconds > 0)
        {
            _secondsLeft = prompt.AutoCloseSeconds;
            _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _autoCloseTimer.Tick += AutoCloseTimer_Tick;
            _autoCloseTimer.Start();
            ShowAutoCloseText();
        }

        // Also stops the timer when the window is closed from the title bar.
        Closed += (_, _) => _autoCloseTimer?.Stop();
    }

    public AgreementDialogDecision Decision { get; private set; } = AgreementDialogDecision.None;

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        CloseWith(AgreementDialogDecision.Accepted);
    }

    private void Defer_Click(object sender, RoutedEventArgs e)
    {
        CloseWith(AgreementDialogDecision.Deferred);
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        CloseWith(AgreementDialogDecision.Declined);
    }

    /// <summary>
    /// Example: with 3 s the text shows 3, then 2, then 1, and the third tick closes the window.
    /// </summary>
    private void AutoCloseTimer_Tick(object? sender, EventArgs e)
    {
        _secondsLeft--;
        if (_secondsLeft > 0)
        {
            ShowAutoCloseText();
            return;
        }

        // A timeout counts as a deferral only when deferring is allowed. Otherwise it leaves no
        // decision.
        CloseWith(_prompt.CanDefer ? AgreementDialogDecision.Deferred : AgreementDialogDecision.None);
    }

    private void ShowAutoCloseText()
    {
        AutoCloseText.Text = ClientLocalization.Format("This window closes in {0} s.", _secondsLeft);
    }

    private void CloseWith(AgreementDialogDecision decision)
    {
        _autoCloseTimer?.Stop();
        Decision = decision;
        // Setting DialogResult closes the window. None yields false, so ShowDialog returns false.
        DialogResult = decision != AgreementDialogDecision.None;
    }
}
