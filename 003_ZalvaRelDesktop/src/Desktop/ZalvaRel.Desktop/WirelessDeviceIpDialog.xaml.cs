/*
 * A modal dialog that asks for a device IP address. The text box binds to a private view model.
 * Confirm stores the trimmed text in DeviceIp and closes with true, while Cancel closes with false
 * and leaves DeviceIp null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalvaRel.Desktop;

internal partial class WirelessDeviceIpDialog : Window
{
    private string? deviceIp;
    private readonly DeviceIpViewModel viewModel = new();

    public WirelessDeviceIpDialog()
    {
        InitializeComponent();
        DataContext = viewModel;
        ContentRendered += Dialog_ContentRendered;
    }

    internal string? DeviceIp { get => deviceIp; private set => deviceIp = value; }

    /// <summary>
    /// Blank input is ignored, so the dialog stays open.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(viewModel.DeviceIp))
        {
            return;
        }

        DeviceIp = viewModel.DeviceIp.Trim();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Dialog_ContentRendered(object? sender, EventArgs e)
    {
        Activate();
        DeviceIpTextBox.Focus();
        Keyboard.Focus(DeviceIpTextBox);
        // This is queued again at Input priority, so focus is reapplied after work already waiting
        // on the dispatcher.
        Dispatcher.BeginInvoke(new Action(FocusDeviceIpTextBox), DispatcherPriority.Input);
    }

    private void FocusDeviceIpTextBox()
    {
        Activate();
        DeviceIpTextBox.Focus();
        Keyboard.Focus(DeviceIpTextBox);
    }

    private sealed class DeviceIpViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string DeviceIp { get => deviceIp; set => SetField(ref deviceIp, value); }

        /// <summary>
        /// Separate from the dialog's own deviceIp field. It starts empty rather than null, so
        /// Confirm's blank check also covers the initial state.
        /// </summary>
        private string deviceIp = string.Empty;

        /// <summary>
        /// Raises PropertyChanged with the calling property's name only when the value changes, and
        /// reports whether it did.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
