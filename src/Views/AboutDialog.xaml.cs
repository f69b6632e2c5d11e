/*
 * Shows the assembly version in the About box and opens its links in the browser.
 */
using System.Reflection;
using VideoForge.Services;

namespace VideoForge.Views
{
    public partial class AboutDialog : Window
    {
        public string VersionText { get; }

        public AboutDialog()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            VersionText = $"VideoForge v{version}";
            DataContext = this;
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            BrowserLauncher.Open(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => Close();
    }
}
