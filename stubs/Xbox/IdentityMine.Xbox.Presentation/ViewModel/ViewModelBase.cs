// Stand-in for the app framework's view-model base: property-change notification by name or by expression.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Base of every view model; raises PropertyChanged on the calling thread (the UI thread).
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            MemberExpression member = property.Body as MemberExpression;
            NotifyPropertyChanged(member != null ? member.Member.Name : null);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
    }
}
