/*
 * A desktop window that runs a device search on a worker thread when the search button is clicked.
 * It then shows the devices found, a full progress bar and a count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Norvanor.Discovery
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// These delegate types match the signatures of UpdateText, UpdateProgress and UpdateData.
        /// </summary>
        public delegate void UpdateTextCallback(string message, int counter);
        public delegate void UpdateProgressCallback(int percent);
        public delegate void UpdateDataCallback(List<GenericUDPMessage> devices);

        public MainForm()
        {
            InitializeComponent();
        }

        public void UpdateText(string message, int counter)
        {
            // The counter argument is ignored.
            StatusText.Text = message;
        }

        public void UpdateProgress(int percent)
        {
            SearchProgress.Value = percent;
        }

        public void UpdateData(List<GenericUDPMessage> devices)
        {
            // Binds a copy, so later changes to the caller's list do not reach the displayed
            // items.
            DeviceList.ItemsSource = new List<GenericUDPMessage>(devices);
        }

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while searching, so a second click cannot start an overlapping search.
            SearchButton.IsEnabled = false;
            // The search runs off the UI thread, and the code after await resumes on the UI
            // thread, where controls may be set directly.
            List<GenericUDPMessage> devices = await Task.Run(() => Finder.FindDevices(this));
            UpdateData(devices);
            UpdateProgress(100);
            UpdateText("Devices found: " + devices.Count, 0);
            SearchButton.IsEnabled = true;
        }
    }
}
