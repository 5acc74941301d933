/*
 * Sends the site code the user types to SetupHelpers.VerifyCode on a background task. When the
 * reply marks it valid, the returned site id is stored with WritePropToXml and on the shared
 * injector. The reply is a string dictionary whose "code" entry, with "error", chooses between
 * success, server error, invalid code and a generic message. RunTestsNotStarted blocks overlapping
 * submissions, and GoToNext locks the text box once a code is accepted.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using Alloantibody_Exchange_Setup_Helpers;
using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange
{
    public partial class SiteId : Page
    {
        public string DefaultTextBox { get { return "E.g., Code123"; } }
        public bool GoToNext { get; set; }
        /// <summary>
        /// False while a VerifyCode request is running; reset after the background call returns,
        /// whatever its outcome, so a rejected code can be sent again.
        /// </summary>
        public bool RunTestsNotStarted { get; set; }
        public SiteId()
        {
            InitializeComponent();
            this.GoToNext = false;
            this.RunTestsNotStarted = true;
        }

        private void submitCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SubmitCode();
        }

        private void submitCodeTextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.SubmitCode();
        }

        private void SubmitCode()
        {

            if (this.RunTestsNotStarted)
            {
                this.SubmitResponseTextBox.Visibility = Visibility.Visible;
                // The button stays disabled after a blank or placeholder entry until
                // GotFocus_CodeTextBox re-enables it.
                this.submitCodeBtn.IsEnabled = false;
                string? code = this.CodeTextBox.Text;
                if (code == this.DefaultTextBox)
                {
                    this.SubmitResponseTextBox.Text = "Type in the code first.";
                    return;
                }
                if (code == "")
                {
                    this.SubmitResponseTextBox.Text = "Type in the code first.";
                    return;
                }
                this.RunTestsNotStarted = false;
                // VerifyCode runs on the thread pool so the page stays responsive; the flag is
                // reset on that thread after SubmitCode_ToApi finishes.
                Task t1 = new Task(() => { SubmitCode_ToApi(code); this.RunTestsNotStarted = true; });
                t1.Start();
            }
        }

        private void SubmitCode_ToApi(string? code)
        {
            DependencyInjector di = (DependencyInjector)Application.Current.Properties["di"];
            Dictionary<string, string> codeOk = SetupHelpers.VerifyCode(code, di);
            this.Dispatcher.Invoke(() =>{
                if (codeOk["code"] == "true")
                {
                    // int.Parse throws on text that is not an integer; a reply of "042" parses to
                    // 42 and is stored as "42", while di.siteId below keeps the raw "042".
                    int siteId = int.Parse(codeOk["siteId"]);
                    bool isStored = di.WritePropToXml("siteId", siteId.ToString());
                    if (!isStored)
                    {
                        this.SubmitResponseTextBox.Text = "Successful software validation could not be stored.";
                        return;
                    }
                    this.CodeTextBox.IsReadOnly = true;
                    this.GoToNext = true;
                    this.navNextBtn.IsEnabled = true;
                    this.SubmitResponseTextBox.Text = "Got it. Go to the next page.";
                    di.siteId = codeOk["siteId"];
                    Application.Current.Properties["di"] = di;
                    return;
                }
                // The "error" entry is read only when "code" is "false", because of the &&; any
                // other combination falls through to the generic message.
                if (codeOk["code"] == "false" && codeOk["error"] == "server")
                {
                    this.SubmitResponseTextBox.Text = "The internet is not available.";
                    return;
                }
                if (codeOk["code"] == "false" && codeOk["error"] == "invalidCode")
                {
                    this.SubmitResponseTextBox.Text = "The code is not correct.";
                    return;
                }
                this.SubmitResponseTextBox.Text = "Something went wrong.";
            }
            );
        }

        private void GotFocus_CodeTextBox(object sender, RoutedEventArgs e)
        {
            if (!this.GoToNext)
            {
                this.CodeTextBox.Text = "";
                this.SubmitResponseTextBox.Visibility = Visibility.Hidden;
                this.submitCodeBtn.IsEnabled = true;
            }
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
            this.NavigationService.Navigate(new Title());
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
            this.NavigationService.Navigate(new BBISConnect());
        }
    }
}
