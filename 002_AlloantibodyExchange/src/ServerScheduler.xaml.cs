/*
 * When the page loads, three checks run in order on a background task: server read, server write,
 * then task-scheduler setup, each through SetupHelpers. Each result shows a named success or
 * failure icon on the UI thread, and a failure stops the later checks. Next is enabled only if all
 * three pass, and Next closes the application's first window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading.Tasks;
using Alloantibody_Exchange_Setup_Helpers;
using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange
{
    public partial class ServerScheduler : Page
    {

        public bool RunTestsNotStarted { get; set; }

        public ServerScheduler()
        {
            InitializeComponent();
            this.RunTestsNotStarted = true;
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for one page instance; the flag keeps the checks from
            // starting twice.
            if (this.RunTestsNotStarted)
            {
                this.RunTestsNotStarted = false;
                Task t1 = new Task(() => { this.RunTests(); });
                t1.Start();
            }
        }
        private void RunTests()
        {
            DependencyInjector di = (DependencyInjector)Application.Current.Properties["di"];
            bool everythingPassed = this.InterpretTask(SetupHelpers.VerifyServerRead(di), "readYes", "readNo");
            // Short-circuits: if read passes and write fails, readYes and writeNo show, setup
            // never runs and Next stays disabled.
            everythingPassed = everythingPassed ? this.InterpretTask(SetupHelpers.VerifyServerWrite(di), "writeYes", "writeNo") : false;
            everythingPassed = everythingPassed ? this.InterpretTask(SetupHelpers.SetupTaskScheduler(), "setupYes", "setupNo") : false;
            if (everythingPassed)
            {
                this.Dispatcher.Invoke(() => { this.navNextBtn.IsEnabled = true; });
            }
        }

        private bool InterpretTask(bool taskSuccessful, string successIcon, string failureIcon)
        {

            if (taskSuccessful)
            {
                // RunTests runs off the UI thread, so the lookup and the visibility change go
                // through Dispatcher.Invoke; each icon name must find a Path element on this page
                // or the cast fails.
                this.Dispatcher.Invoke(() => { ((Path)FindName(successIcon)).Visibility = Visibility.Visible; });
            }
            else
            {
                this.Dispatcher.Invoke(() => { ((Path)FindName(failureIcon)).Visibility = Visibility.Visible; });
            }
            return taskSuccessful;
        }

        private void navPreviousBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Previous();
        }

        private void navPreviousTextBox_Click(object sender, MouseButtonEventArgs e)
        {
            this.Previous();
        }

        private void Previous()
        {
            this.NavigationService.Navigate(new BBISConnect());
        }

        private void navNextBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Next();
        }

        private void navNextTextBox_Click(object sender, MouseButtonEventArgs e)
        {
            this.Next();
        }

        private void Next()
        {
            Application.Current.Windows[0].Close();
        }
    }
}
