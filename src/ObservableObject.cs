/*
 * Base class for change notification. Derived classes raise PropertyChanged either by name or with
 * a lambda such as () => Name, whose property name PropertySupport extracts. Both routes end in
 * the virtual OnPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;

namespace DrateZa
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        #region INotificationProperCahngedEvent
        /// <summary>
        /// Applied to the event's backing field so subscribers are not serialized along with the
        /// object.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null dereference.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            string propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            this.RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region VerifyPropertyName
        /// <summary>
        /// Conditional("DEBUG") removes every call to this method from release builds.
        /// </summary>
        [Conditional("DEBUG"), DebuggerStepThrough]
        public void VerifyPropertyName(String propertyName)
        {
            PropertyDescriptor myPropDesc = TypeDescriptor.GetProperties(this)[propertyName];
        }
        #endregion
    }
}
