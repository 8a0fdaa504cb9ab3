/*
 * A bindable check option with a fixed header; changes made through IsChecked are also forwarded
 * to an optional callback.
 */
namespace ZalvaRel.Desktop;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public sealed class ChartVisibilityOptionViewModel : INotifyPropertyChanged
{
    private bool isChecked;
    /// <summary>
    /// Invoked only by the IsChecked setter, after bindings have been notified.
    /// </summary>
    private readonly Action<bool>? onCheckedChanged;

    public ChartVisibilityOptionViewModel(string header, bool isChecked, Action<bool>? onCheckedChanged = null)
    {
        this.Header = header;
        this.isChecked = isChecked;
        this.onCheckedChanged = onCheckedChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Header { get; }

    public bool IsChecked
    {
        get => this.isChecked;
        set
        {
            if (this.isChecked == value)
            {
                return;
            }

            this.isChecked = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
            this.onCheckedChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Updates the state and notifies bindings without calling the callback. This lets code sync
    /// the display without running the change handler.
    /// </summary>
    internal void UpdateCheckedState(bool value)
    {
        if (this.isChecked == value)
        {
            return;
        }

        this.isChecked = value;
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
    }
}
