/*
 * Asks the user where and in which format to save a session, then hands the answer back as a
 * SaveRequest. A private view model, bound as DataContext, holds the path, format and upload flag.
 * It infers the starting format from the suggested path's extension and rewrites the path's
 * extension whenever the format changes. Browse opens a system save dialog seeded from the current
 * path and format. Confirm rejects a blank path, forces the format's extension onto the path,
 * stores the SaveRequest and sets DialogResult for the caller to read after ShowDialog returns.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Runtime.CompilerServices;
using JsonContexts;
using Microsoft.Win32;
using SessionExport;

namespace ZalvaRel.Desktop;

internal partial class SessionSaveDialog : Window
{
    private readonly SessionSaveViewModel viewModel;

    public SessionSaveDialog(string dialogTitle, string scopeDescription, string suggestedFilePath)
    {
        this.viewModel = new SessionSaveViewModel(dialogTitle, scopeDescription, suggestedFilePath);
        this.InitializeComponent();
        this.DataContext = this.viewModel;
    }

    /// <summary>
    /// Null until Confirm succeeds; cancelling or closing the window any other way leaves it null.
    /// </summary>
    internal SaveRequest? SaveRequest
    {
        get; private set;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Filter and default extension follow the selected format; only the file-name part of the
        // current path seeds FileName, while its folder goes to InitialDirectory.
        var dialog = new SaveFileDialog
        {
            Title = this.viewModel.DialogTitle,
            Filter = GetFileFilter(this.viewModel.SelectedFormat),
            FileName = Path.GetFileName(this.viewModel.FilePath),
            InitialDirectory = GetInitialDirectory(this.viewModel.FilePath),
            AddExtension = true,
            DefaultExt = GetDefaultExtension(this.viewModel.SelectedFormat)
        };

        if (dialog.ShowDialog(this) == true)
        {
            // Assigning through the property raises PropertyChanged so the bound path field
            // updates; cancelling the system dialog leaves the path as it was.
            this.viewModel.FilePath = dialog.FileName;
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only path shows a warning and keeps the dialog open.
        if (string.IsNullOrWhiteSpace(this.viewModel.FilePath))
        {
            System.Windows.MessageBox.Show(this, Localizer.Service.Get(249679686), Localizer.Service.Get(247582562), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // EnsureExtension is applied again because the user can type a path whose extension
        // differs from the chosen format.
        this.SaveRequest = new SaveRequest(
            EnsureExtension(this.viewModel.FilePath, this.viewModel.SelectedFormat),
            this.viewModel.SelectedFormat,
            this.viewModel.UploadAfterSave);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        this.DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }

    private static string GetFileFilter(SessionExportFormat format)
    {
        return format == SessionExportFormat.Excel
            ? Localizer.Service.Get(310006175)
            : Localizer.Service.Get(201761735);
    }

    private static string GetDefaultExtension(SessionExportFormat format)
    {
        return format == SessionExportFormat.Excel
            ? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1543932616)
            : ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1633329853);
    }

    private static string EnsureExtension(string filePath, SessionExportFormat format)
    {
        var currentExtension = Path.GetExtension(filePath);
        var expectedExtension = GetDefaultExtension(format);

        // The check ignores case, so a path that already has the expected extension in other
        // casing is kept. Otherwise Path.ChangeExtension replaces only the last extension: a.b.c
        // keeps a.b and gets the format's extension.
        return string.Equals(currentExtension, expectedExtension, StringComparison.OrdinalIgnoreCase)
            ? filePath
            : Path.ChangeExtension(filePath, expectedExtension);
    }

    private static string GetInitialDirectory(string filePath)
    {
        // A bare file name has no directory part, so the dialog then opens in the user's Documents
        // folder.
        var directory = Path.GetDirectoryName(filePath);
        return string.IsNullOrWhiteSpace(directory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : directory;
    }

    /// <summary>
    /// Only the Json extension, in any casing, yields Json; a path with no extension or any other
    /// extension yields Excel.
    /// </summary>
    internal static SessionExportFormat FormatFromPath(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1633329853),
            StringComparison.OrdinalIgnoreCase)
            ? SessionExportFormat.Json
            : SessionExportFormat.Excel;
    }

    private sealed class SessionSaveViewModel(
string dialogTitle,
string scopeDescription,
string filePath) : INotifyPropertyChanged
    {
        private string filePath = filePath;
        /// <summary>
        /// The initial format comes from the suggested path's extension, so the format choice
        /// matches the path shown.
        /// </summary>
        private SessionExportFormat selectedFormat = FormatFromPath(filePath);
        private bool uploadAfterSave;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string DialogTitle { get; } = dialogTitle;

        public string ScopeDescription { get; } = scopeDescription;

        public string FilePath
        {
            get => this.filePath;
            set => this.SetField(ref this.filePath, value);
        }

        public SessionExportFormat SelectedFormat
        {
            get => this.selectedFormat;
            set
            {
                // SetField returns false when the format is unchanged, which skips rewriting the
                // path.
                if (!this.SetField(ref this.selectedFormat, value))
                {
                    return;
                }

                // Goes through the FilePath setter so the new path is also announced to the
                // binding.
                this.FilePath = ReplaceExtension(this.filePath, value);
            }
        }

        public bool UploadAfterSave
        {
            get => this.uploadAfterSave;
            set => this.SetField(ref this.uploadAfterSave, value);
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change. CallerMemberName fills in the calling
        /// property's name, so an event raised from FilePath's setter names FilePath even when
        /// SelectedFormat triggered it.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        private static string ReplaceExtension(string filePath, SessionExportFormat format)
        {
            // Blank or whitespace-only paths are returned as they are.
            return string.IsNullOrWhiteSpace(filePath)
                ? filePath
                : Path.ChangeExtension(filePath, GetDefaultExtension(format));
        }
    }
}
