/*
 * Lets the user pick an MCP client and an API key for the signed-in session, then shows, copies or
 * writes that client's configuration. Loading the window fetches the account's keys, creating one
 * if none is enabled, and then renders the chosen client. The selected key lives in
 * selectedMcpAccessKey, which the key combo box, the Apply button and the Configure buttons all
 * update. UpdateClient re-renders the path, JSON, instructions and status after each such change.
 * McpClientInstaller does the key calls, JSON building and file writes, and this window only
 * routes results into controls and the status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using App.Resources;
using JsonContexts;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Infrastructure.Auth;

namespace ZalvaRel.Desktop;

internal partial class McpConfigurationWindow : Window
{
    /// <summary>
    /// Required. The constructor throws ArgumentNullException when it is null, because every key
    /// call and base URL depends on it.
    /// </summary>
    private readonly AuthenticatedSession session;
    private readonly McpClientInstaller configurationService;
    /// <summary>
    /// The key written into the generated JSON. It stays null until a key is loaded, chosen or
    /// typed.
    /// </summary>
    private string? selectedMcpAccessKey;
    /// <summary>
    /// Set while RefreshMcpKeysAsync changes the key combo box, so that
    /// McpKeyComboBox_SelectionChanged ignores those changes.
    /// </summary>
    private bool isRefreshingKeys;

    public McpConfigurationWindow(AuthenticatedSession session, McpClientInstaller? configurationService = null)
    {
        this.session = session ?? throw new ArgumentNullException(StringTable.ResourceString375());
        // When no installer is passed, a default one built with a null argument is used.
        this.configurationService = configurationService ?? new McpClientInstaller(null);
        InitializeComponent();
        applyKeyButton.Content = Localizer.Service.Get(365064196);
        copyPathButton.Content = Localizer.Service.Get(339097713);
        openPathButton.Content = Localizer.Service.Get(371977777);
        copyConfigButton.Content = Localizer.Service.Get(444678870);
        configureAllButton.Content = Localizer.Service.Get(312485650);
        clientComboBox.ItemsSource = this.configurationService.Clients;
        // Preselects the first client so UpdateClient has a target. With an empty list
        // SelectedItem stays null and UpdateClient does nothing.
        clientComboBox.SelectedIndex = 0;
        toolsListView.ItemsSource = this.configurationService.Tools;
        // Key loading needs awaiting, so it runs on Loaded rather than in the constructor.
        Loaded += OnLoadedAsync;
        Localizer.Service.PropertyChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only one property name triggers a re-render, so other change notifications leave the
        // displayed text as it is.
        if (e.PropertyName == ClientInvariantResourceRuntime.Get(1609364645))
        {
            UpdateClient();
        }
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        await RefreshMcpKeysAsync();
        // Runs after the refresh so the first rendered JSON already carries the loaded key.
        UpdateClient();
    }

    private async Task<bool> RefreshMcpKeysAsync()
    {
        // Once a key has been chosen, the service is not called again and the method just reports
        // success.
        if (!string.IsNullOrWhiteSpace(selectedMcpAccessKey))
        {
            return true;
        }

        try
        {
            statusMessageText.Text = Localizer.Service.Get(259384997);
            isRefreshingKeys = true;
            var keys = await configurationService.ListApiKeysAsync(session, CancellationToken.None);
            var ordered = keys
                .Where(key => key.IsEnabled)
                .OrderByDescending(key => key.CreatedAt)
                .ToArray();

            if (ordered.Length == 0)
            {
                // With no enabled key, one is fetched or created and the list is read again so the
                // new key can appear in the combo box.
                selectedMcpAccessKey = await configurationService.GetOrCreateApiKeyAsync(session, CancellationToken.None);
                keys = await configurationService.ListApiKeysAsync(session, CancellationToken.None);
                ordered = keys
                    .Where(key => key.IsEnabled)
                    .OrderByDescending(key => key.CreatedAt)
                    .ToArray();
            }

            // The combo box lists every key, newest first, including disabled ones; only enabled
            // keys are picked automatically.
            keyComboBox.ItemsSource = keys.OrderByDescending(key => key.CreatedAt).ToArray();
            var selected = ordered.FirstOrDefault();
            // If the reloaded list still has no enabled key, the key returned by
            // GetOrCreateApiKeyAsync is kept.
            selectedMcpAccessKey = selected?.Key ?? selectedMcpAccessKey;
            keyComboBox.SelectedItem = selected;
            keyComboBox.Text = selectedMcpAccessKey ?? string.Empty;
            statusMessageText.Text = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // Failures are shown rather than thrown, and the false result stops the Configure
            // buttons from writing.
            statusMessageText.Text = Localizer.Service.Get(229012780) + exception.Message;
            return false;
        }
        finally
        {
            isRefreshingKeys = false;
        }
    }

    private void ClientComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateClient();

    private void McpKeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isRefreshingKeys)
        {
            return;
        }

        // Selections that are not ApiKeyEntry objects, such as a cleared selection, change
        // nothing.
        if (keyComboBox.SelectedItem is not ApiKeyEntry key)
        {
            return;
        }

        selectedMcpAccessKey = key.Key;
        keyComboBox.Text = key.Key;
        UpdateClient();
    }

    private void ApplyMcpKeyButton_Click(object sender, RoutedEventArgs e)
    {
        var typedKey = ResolveTypedMcpKey();
        if (string.IsNullOrWhiteSpace(typedKey))
        {
            statusMessageText.Text = Localizer.Service.Get(436157382);
            return;
        }

        selectedMcpAccessKey = typedKey;
        // Clearing the selection makes ResolveTypedMcpKey treat the text as a typed key from now
        // on.
        keyComboBox.SelectedItem = null;
        keyComboBox.Text = typedKey;
        statusMessageText.Text = Localizer.Service.Get(153105906);
        UpdateClient();
    }

    private void UpdateClient()
    {
        var client = SelectedClient;
        if (client is null)
        {
            return;
        }

        var apiBaseUrl = configurationService.BuildApiBaseUrl(session);
        configPathTextBox.Text = client.ConfigPath;
        // When no key is chosen, a fixed resource string is passed to BuildConfigJson in place of
        // a key.
        configContentTextBox.Text = configurationService.BuildConfigJson(client, apiBaseUrl, selectedMcpAccessKey ?? ClientInvariantResourceRuntime.Get(1579318030));
        installStepsText.Text = BuildInstructions(client);
        configureButton.Content = Localizer.Service.Get(514347630);
        configureButton.IsEnabled = true;
        // The indicator reflects the installer's own check against the current base URL, not the
        // local IsConfigured helper.
        SetStatus(configurationService.IsConfigured(client, apiBaseUrl));
    }

    private ClientConfigTarget? SelectedClient => clientComboBox.SelectedItem as ClientConfigTarget;

    private async void ConfigureButton_Click(object sender, RoutedEventArgs e)
    {
        var client = SelectedClient;
        // The key is resolved first, so a failed key load aborts the write with the load error
        // already shown.
        if (client is null || !await EnsureMcpKeyAsync())
        {
            return;
        }

        try
        {
            configurationService.WriteClientConfig(client, configurationService.BuildApiBaseUrl(session), selectedMcpAccessKey);
            statusMessageText.Text = Localizer.Service.Format(368635354, client.DisplayName);
            UpdateClient();
        }
        catch (Exception exception)
        {
            statusMessageText.Text = Localizer.Service.Get(299334569) + exception.Message;
        }
    }

    private async void ConfigureAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureMcpKeyAsync())
        {
            return;
        }

        var apiBaseUrl = configurationService.BuildApiBaseUrl(session);
        var count = 0;
        // Only clients whose config file or its parent directory already exists are written.
        foreach (var client in configurationService.Clients.Where(IsConfigured))
        {
            try
            {
                configurationService.WriteClientConfig(client, apiBaseUrl, selectedMcpAccessKey);
                count++;
            }
            catch
            {
                // One unavailable client should not prevent the rest from applying.
            }
        }

        // count is the number of successful writes. For example, three matching clients with one
        // failing write show the formatted message with 2.
        statusMessageText.Text = count == 0 ? Localizer.Service.Get(127945847) : Localizer.Service.Format(261058575, count);
        UpdateClient();
    }

    private async Task<bool> EnsureMcpKeyAsync()
    {
        // A typed key takes precedence. Otherwise the stored or loaded key is used.
        var typedKey = ResolveTypedMcpKey();
        if (!string.IsNullOrWhiteSpace(typedKey))
        {
            selectedMcpAccessKey = typedKey;
            return true;
        }

        return await RefreshMcpKeysAsync();
    }

    private string? ResolveTypedMcpKey()
    {
        var typed = NormalizeMcpKeyInput(keyComboBox.Text);
        // Typed text wins when no entry is selected, when it starts with a fixed prefix, or when
        // it differs from the selected entry's DisplayName. For example, text equal to the
        // selected entry's DisplayName yields that entry's Key instead.
        if (!string.IsNullOrWhiteSpace(typed)
            && (keyComboBox.SelectedItem is not ApiKeyEntry selectedItem
                || typed.StartsWith(ClientInvariantResourceRuntime.Get(1380953000), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(typed, selectedItem.DisplayName, StringComparison.Ordinal)))
        {
            return typed;
        }

        // Reached when the text is blank or matches the selected entry's DisplayName. It returns
        // the entry's Key, or the blank text when nothing is selected.
        return keyComboBox.SelectedItem is ApiKeyEntry key
            ? key.Key
            : typed;
    }

    private static string NormalizeMcpKeyInput(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Strips one leading prefix, matched case-insensitively, and trims again, so surrounding
        // spaces on either side of the prefix are dropped.
        return trimmed.StartsWith(ClientInvariantResourceRuntime.Get(1423438030), StringComparison.OrdinalIgnoreCase)
            ? trimmed[ClientInvariantResourceRuntime.Get(1423438030).Length..].Trim()
            : trimmed;
    }

    private void CopyPathButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(configPathTextBox.Text))
        {
            CopyToClipboard(configPathTextBox.Text, Localizer.Service.Get(258602035));
        }
    }

    private void OpenPathButton_Click(object sender, RoutedEventArgs e)
    {
        var client = SelectedClient;
        if (client is null)
        {
            return;
        }

        try
        {
            McpClientInstaller.OpenContainingFolder(client.ConfigPath);
            statusMessageText.Text = Localizer.Service.Get(142607744);
        }
        catch (Exception exception)
        {
            statusMessageText.Text = Localizer.Service.Get(308255298) + exception.Message;
        }
    }

    private void CopyConfigButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(configContentTextBox.Text))
        {
            CopyToClipboard(configContentTextBox.Text, Localizer.Service.Get(307000563));
        }
    }

    private void CopyToClipboard(string value, string successText)
    {
        // Passes the window handle to ClipboardWriter as the owner. A failure shows a localized
        // message followed by the error text.
        var ownerHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        statusMessageText.Text = ClipboardWriter.TrySetClipboardText(ownerHandle, value, out var error) ? successText : Localizer.Service.Get(106102353) + error;
    }

    private void SetStatus(bool configured)
    {
        // One fill for a configured client and another for an unconfigured one, with a matching
        // localized label.
        statusIndicator.Fill = configured ? new SolidColorBrush(Color.FromRgb(34, 197, 94)) : new SolidColorBrush(Color.FromRgb(217, 83, 79));
        statusLabel.Text = configured ? Localizer.Service.Get(1255369465) : Localizer.Service.Get(1289556702);
    }

    private static bool IsConfigured(ClientConfigTarget client) => File.Exists(client.ConfigPath) || Directory.Exists(Path.GetDirectoryName(client.ConfigPath));

    /// <summary>
    /// Custom steps are numbered from 1 with a format string, so three steps give 1, 2 and 3.
    /// Without steps, generic localized text naming the client is returned.
    /// </summary>
    private static string BuildInstructions(ClientConfigTarget client) => client.InstallationSteps is { Count: > 0 }
        ? string.Join(Environment.NewLine, client.InstallationSteps.Select((step, index) => string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1416499921), index + 1, step)))
        : Localizer.Service.Get(471685383) + client.DisplayName + Environment.NewLine +
          Localizer.Service.Get(273434242) + Environment.NewLine +
          Localizer.Service.Get(340243410) + StringTable.ResourceString213() + client.DisplayName + Environment.NewLine +
          Localizer.Service.Get(202874895);
}
