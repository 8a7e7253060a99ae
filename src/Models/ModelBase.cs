/*
 * Base class for INotifyPropertyChanged. SetProperty assigns a backing field and raises
 * PropertyChanged only when the new value differs under the type's default equality comparer, and
 * it returns whether a change happened. Both helpers take the caller's member name by default.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanriLor.Models;

public class ModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
