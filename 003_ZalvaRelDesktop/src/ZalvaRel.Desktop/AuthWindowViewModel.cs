/*
 * Holds the sign-in window's bindable state (server address, status text, busy flag and
 * remember-login choice) and notifies bindings of each change.
 */
namespace ZalvaRel.Desktop;

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public sealed class AuthWindowViewModel : INotifyPropertyChanged
{
    private string serverApiBaseUrl;
    private string statusMessage = string.Empty;
    private bool isBusy;
    /// <summary>
    /// Remember-login starts checked.
    /// </summary>
    private bool rememberLogin = true;

    public AuthWindowViewModel(string serverApiBaseUrl)
    {
        this.serverApiBaseUrl = serverApiBaseUrl;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ServerApiBaseUrl
    {
        get => this.serverApiBaseUrl;
        set => this.SetField(ref this.serverApiBaseUrl, value);
    }

    public string StatusMessage
    {
        get => this.statusMessage;
        set => this.SetField(ref this.statusMessage, value);
    }

    public bool IsBusy
    {
        get => this.isBusy;
        set => this.SetField(ref this.isBusy, value);
    }

    public bool RememberLogin
    {
        get => this.rememberLogin;
        set => this.SetField(ref this.rememberLogin, value);
    }

    /// <summary>
    /// Stores the value and raises PropertyChanged only when the value differs by the default
    /// equality comparer. CallerMemberName fills in the calling property's name. Returns whether a
    /// change happened.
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
}
