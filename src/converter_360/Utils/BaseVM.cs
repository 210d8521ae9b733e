using System.ComponentModel;

namespace converter_360.Utils
{
    /// <summary>
    /// Base of the bound objects: raises PropertyChanged for the property named.
    /// </summary>
    public abstract class BaseVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
