/*
 * Base class for objects that the window binds to: raises PropertyChanged for a named property,
 * and SetProperty stores a new value and raises it only when the value really changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrineRa.ToolShell.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns whether the value changed, so setters can run follow-up work only on a real change.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
