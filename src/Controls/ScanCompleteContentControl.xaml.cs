using System.Windows;
using System.Windows.Controls;
using MainWindow = AntivirusApp.MainWindow;

namespace AntivirusApp.Controls
{
    public partial class ScanCompleteContentControl : UserControl
    {
        /// <summary>
        /// Null while the control is not hosted in a MainWindow; the click handlers then do
        /// nothing.
        /// </summary>
        private MainWindow? MainWindow => Window.GetWindow(this) as MainWindow;

        public ScanCompleteContentControl()
        {
            InitializeComponent();
        }

        static ScanCompleteContentControl()
        {
            // Puts the close button back at its XAML margin whenever Visibility changes; type-wide
            // metadata may be overridden only once, so it is done here and not per instance.
            VisibilityProperty.OverrideMetadata(
                typeof(ScanCompleteContentControl),
                new FrameworkPropertyMetadata(Visibility.Visible, (d, _) => ((ScanCompleteContentControl)d).ResetPositions()));
        }

        private void ResetPositions()
        {
            CloseScanningButton.Margin = new Thickness(602, -35, 0, 0);
        }

        private void CloseScanning_Click(object sender, RoutedEventArgs e) => MainWindow?.DashboardButton_Click(sender, e);
        private void RemoveAllThreats_Click(object sender, RoutedEventArgs e) => MainWindow?.RemoveAllThreats_Click(sender, e);
        private void DeleteThreat_Click(object sender, RoutedEventArgs e) => MainWindow?.DeleteThreat_Click(sender, e);
    }
}
