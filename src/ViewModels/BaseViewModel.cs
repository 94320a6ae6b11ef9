/*
 * Base class for view models; it raises PropertyChanged with the name taken from a lambda such as
 * () => Text, through DataHelper.GetMemberName.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using WELRALIX_Tools;

namespace BRIRIRO.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(DataHelper.GetMemberName(property)));
        }
    }
}
