/*
 * Lets the user pick the UI language and check for, then start, an application update. A check
 * runs when the window loads and on each button click. Each run cancels the previous one, shows a
 * checking status, and stores a status key plus any update found. UpdateStatusText reuses that key
 * and update whenever the language changes, so the status is re-rendered in the new language. The
 * update button acts only while an update is held, and closing the window cancels any check still
 * running.
 */
using System.Windows;
using System.Windows.Controls;
using JsonContexts;
using SessionExport;

namespace ZalvaRel.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Localization keys for the window's texts; the status keys among them are kept in statusKey
    /// so the status line can be rebuilt after a language change.
    /// </summary>
    private const int VersionFormatKey = 610000030;
    private const int UpdateNowKey = 610000034;
    private const int UpdateStartFailedTitleKey = 610000015;
    private const int UpdateStartFailedDetailKey = 610000038;
    private const int CheckingKey = 610000041;
    private const int NoUpdateAvailableKey = 610000042;
    private const int UpdateAvailableKey = 610000043;
    private const int CheckFailedKey = 610000044;
    private const int RequiredUpdateKey = 610000045;

    private readonly IUpdateService AppAutomaticUpdateService;
    /// <summary>
    /// Cleared at the start of every check and set only by a check that reports an update; it gates
    /// the update button and the version shown in the status text.
    /// </summary>
    private UpdateInfo? availableUpdate;
    private int statusKey = CheckingKey;
    private CancellationTokenSource? updateCheckCancellation;
    private bool suppressLanguageChange;

    internal SettingsWindow(IUpdateService appAutomaticUpdateService)
    {
        this.AppAutomaticUpdateService = appAutomaticUpdateService ?? throw new ArgumentNullException(nameof(appAutomaticUpdateService));
        this.InitializeComponent();
        this.VersionText.Text = Localizer.Service.Format(VersionFormatKey, appAutomaticUpdateService.CurrentVersion);
        this.LanguageComboBox.ItemsSource = Localizer.Service.AvailableLanguages;
        // The flag is raised while the selection is set from code, so the SelectionChanged handler
        // this assignment fires returns early instead of calling SetCulture.
        this.suppressLanguageChange = true;
        this.LanguageComboBox.SelectedValue = Localizer.Service.CurrentCultureName;
        this.suppressLanguageChange = false;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await this.RunUpdateCheckAsync();
    }

    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await this.RunUpdateCheckAsync();
    }

    private async Task RunUpdateCheckAsync()
    {
        // Cancels and disposes any earlier check so only the latest one drives the window; the new
        // source also cancels itself after 30 seconds.
        this.updateCheckCancellation?.Cancel();
        this.updateCheckCancellation?.Dispose();
        this.updateCheckCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Resets to the checking state before awaiting: the update button hides, and the check
        // button stays disabled until the finally block.
        this.availableUpdate = null;
        this.UpdateButton.Visibility = Visibility.Collapsed;
        this.CheckButton.IsEnabled = false;
        statusKey = CheckingKey;
        UpdateStatusText();

        try
        {
            var result = await AppAutomaticUpdateService.CheckForUpdatesAsync(updateCheckCancellation.Token);
            // An update is offered only when the status is ChannelKind.Preview and an update
            // object is present; any other result shows the no-update text.
            if (result.Status == ChannelKind.Preview && result.Update is not null)
            {
                availableUpdate = result.Update;
                // ForceUpdate selects the required-update text over the plain available-update
                // text; UpdateStatusText formats both with the update's DisplayVersion.
                statusKey = result.Update.ForceUpdate ? RequiredUpdateKey : UpdateAvailableKey;
                UpdateStatusText();
                UpdateButton.Content = Localizer.Service.Get(UpdateNowKey);
                UpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                statusKey = NoUpdateAvailableKey;
                UpdateStatusText();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer check, by closing the window or by the timeout.
        }
        catch (Exception)
        {
            // Any other failure from the check shows the check-failed status, and the update
            // button stays hidden.
            statusKey = CheckFailedKey;
            UpdateStatusText();
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised while suppressLanguageChange is set, and selections whose value
        // is not a culture name string.
        if (this.suppressLanguageChange || !(this.LanguageComboBox.SelectedValue is string cultureName))
        {
            return;
        }

        Localizer.Service.SetCulture(cultureName);
        // Texts already on screen were fetched in the previous language, so the version, status
        // and update button are rebuilt here.
        this.VersionText.Text = Localizer.Service.Format(VersionFormatKey, AppAutomaticUpdateService.CurrentVersion);
		UpdateStatusText();
        if (this.availableUpdate is not null)
        {
            this.UpdateButton.Content = Localizer.Service.Get(UpdateNowKey);
        }

    }

    private void UpdateStatusText()
    {
        // Only the two update statuses take a version argument, and only while an update is held;
        // every other key is fetched as plain text.
        this.StatusText.Text = ((statusKey == UpdateAvailableKey || statusKey == RequiredUpdateKey) && this.availableUpdate is not null)
            ? Localizer.Service.Format(statusKey, this.availableUpdate.DisplayVersion)
            : Localizer.Service.Get(statusKey);
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.availableUpdate is null)
        {
            return;
        }

        try
        {
            // Any exception from Refresh is shown in an error message box owned by this window
            // instead of propagating out of the click handler.
            AppAutomaticUpdateService.Refresh();
        }
        catch
        {
            MessageBox.Show(
                this,
                Localizer.Service.Get(UpdateStartFailedDetailKey),
                Localizer.Service.Get(UpdateStartFailedTitleKey),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels a check still running; RunUpdateCheckAsync catches that cancellation and ignores
        // it.
        this.updateCheckCancellation?.Cancel();
        this.updateCheckCancellation?.Dispose();
        base.OnClosed(e);
    }
}
