using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SetupServerBootsrapGui.ViewModels
{
    /// <summary>
    /// Base for objects the views bind to.
    /// </summary>
    public abstract class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises the change; an equal value is neither stored nor raised.
        /// </summary>
        protected bool RaisePropertyChanged<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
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
}
