/*
 * Modal WPF dialog for editing a scene name. It binds a private change-notifying view model and
 * exposes the cleaned result only after confirmation. On first render it activates the window,
 * then focuses and selects the text box, and repeats the focus at input priority.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalvaRel.Desktop;

internal partial class SceneNameDialog : Window
{
    private readonly SceneNameViewModel dialogState;

    public SceneNameDialog(string initialValue)
    {
        dialogState = new SceneNameViewModel(initialValue);

        InitializeComponent();
        DataContext = dialogState;
        ContentRendered += OnContentRendered;
    }

    /// <summary>
    /// Stays null on cancel, and also when confirmed input is blank.
    /// </summary>
    internal string? SceneName { get; private set; }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        Activate();
        sceneNameBox.Focus();
        Keyboard.Focus(sceneNameBox);
        sceneNameBox.SelectAll();
        // Queues a second activation and focus at Input priority; the text selection is not
        // repeated there.
        _ = Dispatcher.BeginInvoke(new Action(FocusSceneNameTextBox), DispatcherPriority.Input);
    }

    private void FocusSceneNameTextBox()
    {
        Activate();
        sceneNameBox.Focus();
        Keyboard.Focus(sceneNameBox);
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text becomes null; anything else is trimmed.
        SceneName = string.IsNullOrWhiteSpace(dialogState.SceneName)
            ? null
            : dialogState.SceneName.Trim();
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private sealed class SceneNameViewModel : INotifyPropertyChanged
    {
        private string sceneName;

        public SceneNameViewModel(string initialValue)
        {
            // A null initial value becomes an empty string, so the binding never sees null.
            sceneName = initialValue ?? string.Empty;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string SceneName
        {
            get => sceneName;
            set => SetField(ref sceneName, value, nameof(SceneName));
        }

        private bool SetField<T>(
            ref T field,
            T value,
            [CallerMemberName] string? propertyName = null)
        {
            // An equal value raises no PropertyChanged and returns false.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
