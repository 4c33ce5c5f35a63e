/*
 * Base for bindable objects: SetProperty stores a new value and raises PropertyChanged only when
 * the value differs from the old one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.Helpers
{
    public abstract class PropertyChangedHelper : INotifyPropertyChanged
    {
        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer for T. CallerMemberName fills in the calling
        /// property's name, so a setter can call SetProperty(ref field, value) without naming
        /// itself.
        /// </summary>
        protected bool SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(property, value)) return false;

            property = value;

            RaisePropertyChanged(propertyName);

            return true;
        }



        #endregion
    }
}
