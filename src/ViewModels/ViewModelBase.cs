/*
 * Base class for view models. It raises PropertyChanged for bindings and provides RequestClose for
 * any subscriber that closes a view when the model asks.
 */
using System;
using System.ComponentModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler RequestClose;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void RaiseRequestClose(object sender, EventArgs args)
        {
            EventHandler handler = RequestClose;
            if (handler != null)
            {
                handler(sender, args);
            }
        }
    }
}
