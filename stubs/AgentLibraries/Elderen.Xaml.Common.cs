// Stand-in for the agent's shared XAML library (Elderen.Xaml.Common): the view-model base and the
// localized strings an action window carries as a resource.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Elderen.Xaml.Common.ViewModels
{
    public class BaseModel : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Elderen.Xaml.Common.LocaleResources
{
    public class LocaleResource
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class LocaleResourceCollection : Collection<LocaleResource>
    {
        /// <summary>The string of that key, or null.</summary>
        public string this[string key] => this.FirstOrDefault(r => r.Key == key)?.Value;
    }
}
