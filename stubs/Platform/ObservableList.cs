// Stand-in for Microsoft.Maui.Controls.ObservableList<T>, public in MAUI before 10 and internal in the served
// Microsoft.Maui.Controls 10.0.100: the app only creates it and uses it as an observable collection.
using System.Collections.ObjectModel;

namespace Microsoft.Maui.Controls
{
    public class ObservableList<T> : ObservableCollection<T>
    {
    }
}
