/*
 * Holds dashboard counters and a collection of recent threats for data binding. Each setter raises
 * PropertyChanged only when the new value differs from the stored one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AntivirusApp.Models
{
    public class DashboardStats : INotifyPropertyChanged
    {
        private int totalScanned;
        private int totalThreats;
        /// <summary>
        /// Starts as an empty collection, so bindings see no null unless null is assigned.
        /// </summary>
        private ObservableCollection<MainWindow.ScanResultDisplay> recentThreats = new ObservableCollection<MainWindow.ScanResultDisplay>();

        public int TotalScanned
        {
            get => totalScanned;
            set
            {
                if (totalScanned != value)
                {
                    totalScanned = value;
                    OnPropertyChanged(nameof(TotalScanned));
                }
            }
        }

        public int TotalThreats
        {
            get => totalThreats;
            set
            {
                if (totalThreats != value)
                {
                    totalThreats = value;
                    OnPropertyChanged(nameof(TotalThreats));
                }
            }
        }

        public ObservableCollection<MainWindow.ScanResultDisplay> RecentThreats
        {
            get => recentThreats;
            set
            {
                // The comparison is by reference: replacing the collection raises RecentThreats,
                // while adding or removing items raises only the collection's own
                // CollectionChanged.
                if (recentThreats != value)
                {
                    recentThreats = value;
                    OnPropertyChanged(nameof(RecentThreats));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // When nothing has subscribed, the handler is null and the change is stored without
            // notice.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
