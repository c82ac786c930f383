using System.ComponentModel;

namespace PERSP.Models
{
    /// <summary>
    /// Base of the models and view models: raises PropertyChanged for the bindings.
    /// </summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
