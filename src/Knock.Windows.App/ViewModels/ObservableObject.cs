/*
 * Base class for view models: SetProperty stores a value and raises PropertyChanged only when it
 * differs, returning whether it did so that callers can announce dependent properties.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Knock.Windows.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality comparer.
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
