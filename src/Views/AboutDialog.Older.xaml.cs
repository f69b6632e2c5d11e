/*
 * Shows the application name and version, opens hyperlinks through the shell, and closes on OK.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace VideoForge.Views
{
    public partial class AboutDialog : Window
    {
        public string VersionText { get; }

        public AboutDialog()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            VersionText = "VideoForge v" + version;
            DataContext = this;
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the window from navigating itself.
            e.Handled = true;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
