/*
 * Modal message window with two modes. ShowModal shows a title, a message and a close button.
 * ShowResult replaces the close button with confirm and secondary buttons labelled by the caller,
 * then reports which one was pressed as a ReportLevel. Both calls block on ShowDialog, and each
 * button handler sets DialogResult, which closes the window.
 */
using System.Windows;
using JsonContexts;

namespace ZalvaRel.Desktop;

internal partial class NoticeDialog : System.Windows.Window
{
    public NoticeDialog(string title, string message)
    {
        this.InitializeComponent();
        // A blank or whitespace title is replaced by a localized default, and the resolved title
        // fills both messageText and titleText.
        this.messageText.Text = string.IsNullOrWhiteSpace(title) ? Localizer.Service.Get(223601918) : title;
        this.titleText.Text = this.messageText.Text;
        this.detailsText.Text = message;
    }

    /// <summary>
    /// Chains to the public constructor first, so the texts are set before the buttons are
    /// relabelled and swapped.
    /// </summary>
    private NoticeDialog(string title, string message, string confirmText, string actionText)
        : this(title, message)
    {
        this.confirmButton.Content = confirmText;
        this.secondaryButton.Content = actionText;
        this.secondaryButton.Visibility = System.Windows.Visibility.Visible;
        this.closeButton.Visibility = System.Windows.Visibility.Collapsed;
    }

    internal ReportLevel Result { get; private set; }

    public static void ShowModal(global::System.Windows.Window owner, string title, string message)
    {
        NoticeDialog dialog = new NoticeDialog(title, message);
        dialog.Owner = owner;
        dialog.ShowDialog();
    }

    public static ReportLevel ShowResult(
        global::System.Windows.Window? owner,
        string title,
        string message,
        string confirmText,
        string actionText)
    {
        NoticeDialog dialog = new NoticeDialog(title, message, confirmText, actionText);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        else
        {
            // With no owner, the dialog centers on the screen instead.
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        // If the window is closed any other way than through confirm or secondary, Result keeps
        // the default ReportLevel value.
        return dialog.Result;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Confirm maps to Warning, and setting DialogResult closes the dialog.
        this.Result = ReportLevel.Warning;
        this.DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Secondary maps to Error, even though DialogResult is false.
        this.Result = ReportLevel.Error;
        this.DialogResult = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
