/*
 * Checks for administrator rights when the page loads. If the user is an administrator, it enables
 * Start and places a new DependencyInjector(false) under the "di" application property that later
 * pages read. Otherwise it shows a warning and never enables Start. Start goes to SiteId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alloantibody_Exchange_Setup_Helpers;
using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange
{
    public partial class Title : Page
    {
        public Title()
        {
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (SetupHelpers.IsUserAnAdmin())
            {
                this.startSetupBtn.IsEnabled = true;
                // Runs on every load, so coming back here from SiteId replaces the injector that
                // later pages had updated.
                Application.Current.Properties["di"] = new DependencyInjector(false);
            }
            else
            {
                this.adminWarning.Visibility = Visibility.Visible;
            }
        }

        private void StartSetupBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Next();
        }

        private void StartSetupTextBox_Click(object sender, MouseButtonEventArgs e)
        {
            this.Next();
        }

        private void Next()
        {
            this.NavigationService.Navigate(new SiteId());
        }
    }
}
