using System.Windows;

namespace AldaRio.Client;

internal partial class AccessKeySaveDecisionDialog : Window
{
    public AccessKeySaveDecisionDialog(string? accessKey, string? currentSavedKey)
    {
        InitializeComponent();
        ClientUiLocalizer.Apply(this);
        CurrentKeyText.Text = ClientLocalization.Format("Saved key: {0}", MainWindow.MaskAccessKey(currentSavedKey));
        NewKeyText.Text = ClientLocalization.Format("New key: {0}", MainWindow.MaskAccessKey(accessKey));
    }

    /// <summary>
    /// Stays Cancel when the window is closed without pressing a button. In that case DialogResult
    /// is not set to true.
    /// </summary>
    public AccessKeySaveDecision Decision { get; private set; } = AccessKeySaveDecision.Cancel;

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        Decision = AccessKeySaveDecision.Replace;
        DialogResult = true;
    }

    private void AddToList_Click(object sender, RoutedEventArgs e)
    {
        Decision = AccessKeySaveDecision.AddToList;
        DialogResult = true;
    }
}
