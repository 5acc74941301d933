/*
 * Collects a database connection string, checks it with SetupHelpers.VerifyBBISConnect through the
 * shared DependencyInjector in Application.Current.Properties["di"], and stores it with
 * WritePropToXml once it works. Each button and its text label call the same private methods.
 * After a stored success the text box locks and Next is enabled. Previous returns to SiteId and
 * Next opens ServerScheduler.
 */
using Alloantibody_Exchange_ETL_Helpers;
using Alloantibody_Exchange_Setup_Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alloantibody_Exchange
{
    public partial class BBISConnect : Page
    {

		/// <summary>
		/// Placeholder shown in the text box; TestConnection treats it like empty input, so the
		/// sample string is never tested.
		/// </summary>
		public string DefaultTextBox { get { return "Data Source=hostName:Port/ServiceName; User Id=myUser;Password=myPassword"; } }
        /// <summary>
        /// Set only after a verified string has been stored; while false, focusing the text box
        /// clears it for new input.
        /// </summary>
        public bool GoToNext { get; set; }
		public BBISConnect()
        {
            InitializeComponent();
            this.GoToNext = false;
        }

        private void navPreviousTextBox_Click(object sender, MouseButtonEventArgs e)
        {
            this.Previous();
        }

        private void navPreviousBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Previous();
        }

        private void Previous()
        {
            this.NavigationService.Navigate(new SiteId());
        }

        private void navNextTextBox_Click(object sender, MouseButtonEventArgs e)
        {
            this.Next();
        }

        private void navNextBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Next();
        }

        private void Next()
        {
            this.NavigationService.Navigate(new ServerScheduler());
        }

        private void testConnectionBtn_Click(object sender, RoutedEventArgs e)
        {
            this.TestConnection();
        }

        private void testConnectionTextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.TestConnection();
        }

        private void TestConnection()
        {
            this.SubmitResponseTextBox.Visibility = Visibility.Visible;
            // The submit button stays disabled after a blank or failed attempt until
            // GotFocus_CodeTextBox re-enables it, so repeated clicks do nothing until the user
            // edits again.
            this.submitCodeBtn.IsEnabled = false;
            string connectionString = this.CodeTextBox.Text;
            if (connectionString == this.DefaultTextBox)
            {
                this.SubmitResponseTextBox.Text = "Type in the connection string.";
                return;
			}
            if (connectionString == "")
            {
                this.SubmitResponseTextBox.Text = "Type in the connection string.";
                return;
            }

            // VerifyBBISConnect gets the string through the injector's ConnectionString property,
            // not as an argument, so it must be assigned first.
            DependencyInjector di = (DependencyInjector)Application.Current.Properties["di"];
            di.ConnectionString = connectionString;

            if (SetupHelpers.VerifyBBISConnect(di)) // true/false
            {
                bool isStored = di.WritePropToXml("connectionString", connectionString);
                // If a verified string cannot be stored, the page stays unlocked and Next stays
                // disabled, so the user cannot move on without a stored value.
                if (!isStored)
                {
                    this.SubmitResponseTextBox.Text = "Successful connection string could not be stored.";
                    return;
                }
                this.CodeTextBox.IsReadOnly = true;
                this.GoToNext = true;
                this.navNextBtn.IsEnabled = true;
                this.SubmitResponseTextBox.Text = "Success. Go to the next page.";
            }
            else
            {
                this.SubmitResponseTextBox.Text = "No connection made.";
            }
        }

        private void GotFocus_CodeTextBox(object sender, RoutedEventArgs e)
        {
            // Clearing is skipped once GoToNext is true, which keeps the accepted string visible
            // and the submit button disabled.
            if (!this.GoToNext)
            {
                this.CodeTextBox.Text = "";
                this.SubmitResponseTextBox.Visibility = Visibility.Hidden;
                this.submitCodeBtn.IsEnabled = true;
            }
        }
    }
}
