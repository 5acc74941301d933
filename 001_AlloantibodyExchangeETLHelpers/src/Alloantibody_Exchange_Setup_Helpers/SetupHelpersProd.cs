/*
 * Production setup checks, each of which catches its own exceptions and reports failure instead.
 * VerifyCode turns a setup code into a site id through the API. VerifyBBISConnect runs the dummy
 * query against the configured database and compares the formatted text. VerifyServerRead and
 * VerifyServerWrite exercise the API's query-name listing and upload with test values and log the
 * outcome. SetupTaskScheduler registers a daily Windows task that launches the ETL executable, and
 * on failure it removes the task and its folder.
 */
using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange_Setup_Helpers
{
    public class SetupHelpersProd
    {
        /// <summary>
        /// The result always has a "code" key, plus "siteId" on success or "error" on failure.
        /// </summary>
        public static Dictionary<string, string> VerifyCode(string code, DependencyInjector di)
        {
            Dictionary<string, string> result = new();

            try
            {
                var siteId = di.apiHelper.FindMySiteId(code);

                // FindMySiteId returns -1 for an empty code or non-integer text, and 0 is rejected
                // here as well.
                if(siteId == 0 || siteId == -1)
                {
                    result.Add("code", "false");
                    result.Add("error", "invalidCode");
                }
                else
                {
                    result.Add("code", "true");
                    result.Add("siteId", siteId.ToString());
                }
            }
            catch (Exception)
            {
                // Any exception, such as a network, authentication or parsing failure, is reported
                // as error "unknown".
                result.Add("code", "false");
                result.Add("error", "unknown");
                return result;
            }

            return result;
        }

        /// <summary>
        /// dummyQuery is chosen by SetDatabaseType: connection strings containing "Initial Catalog"
        /// get the SQL Server form, and all others get the Oracle form with "from dual".
        /// </summary>
        public static bool VerifyBBISConnect(DependencyInjector di)
        {
            var pass = false;

            try
            {
                System.Data.DataTable dataTable = new();

                if (di.DatabaseType == DatabaseType.Oracle)
                {
                    dataTable = Helpers.Oracle_GetTable(di.ConnectionString, di.dummyQuery, di.log);
                }
                else if (di.DatabaseType == DatabaseType.Microsoft)
                {
                    dataTable = Helpers.Microsoft_GetTable(di.ConnectionString, di.dummyQuery, di.log);
                }

                var db_response = Helpers.DataTable_ToString(dataTable, di.log);

                // This is the DataTable_ToString output for one row with two columns. Oracle
                // upper-cases unquoted aliases, and these aliases are already upper case, so both
                // databases match it.
                var expected = "COLUMN1\tCOLUMN2\r\nHello\tWorld\r\n";

                if (db_response == expected)
                {
                    pass = true;
                }
            }
            catch (Exception)
            {
                pass = false;
            }

            if(pass)
            {
                return true;
            }

            return false;
        }

        public static bool VerifyServerRead(DependencyInjector di)
        {
            try
            {
                // "0" passes the integer check in QueryNames. The read passes only if the list is
                // exactly one entry, "TestQueryNoPHI".
                var metadata_queryNames = di.apiHelper.QueryNames("0"); //Assumes no one will ever have a siteId of 0.

                if (metadata_queryNames.Count == 1 && metadata_queryNames[0] == "TestQueryNoPHI")
                {
                    di.log.Write("API read: passed");
                }
                else
                {
                    // Throws so that the catch below logs the failure.
                    throw new Exception();
                }
                return true;
            }
            catch (Exception)
            {
                di.log.Write("API read: failed");
                return false;
            }
        }

        public static bool VerifyServerWrite(DependencyInjector di)
        {
            try
            {
                // Int32.Parse throws on a non-integer siteId, and the catch below turns that into
                // a failure. testMessageContent always includes a timestamp, so it is never empty.
                var uploaded = di.apiHelper.Upload(new()
                {
                    SiteId = Int32.Parse(di.siteId),
                    QueryName = "Test",
                    Upload = di.testMessageContent
                });

                // Upload returns false only when the content is empty; that is a failure.
                if (uploaded)
                {
                    di.log.Write("API write: passed");
                }
                else
                {
                    di.log.Write("API write: failed");
                }
                return uploaded;
            }
            catch (Exception)
            {
                di.log.Write("API write: failed");
                return false;
            }
        }

        public static bool SetupTaskScheduler()
        {
            string exeName = "Alloantibody_Exchange_ETL.exe";

            try
            {
                using (Microsoft.Win32.TaskScheduler.TaskService ts = new())
                {
                    // Create a new task definition and assign properties
                    var td = ts.NewTask();
                    td.RegistrationInfo.Description = "Copies data from the healthcare system blood bank information system (BBIS) database into the Alloantibody Exchange.";

                    td.Settings.Enabled = true;
                    td.Settings.Hidden = false;

                    // Create a trigger that will fire the task at this time every day           
                    Microsoft.Win32.TaskScheduler.DailyTrigger daily = new()
                    {
                        DaysInterval = 1,
                        StartBoundary = DateTime.Today.AddHours(1)
                    };
                    // StartBoundary is 01:00 today and DaysInterval is 1, so the task runs every
                    // day at 1 a.m. local time.
                    td.Triggers.Add(daily);

                    // Create an action that will launch the ETL program whenever the trigger fires

                    string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);

                    // The task starts the program in the base directory, because the relative
                    // paths used by DependencyInjector, Helpers and Log resolve against the
                    // working directory.
                    td.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(exePath, null, AppDomain.CurrentDomain.BaseDirectory));

                    // S4U runs the task whether or not the user is logged on, without storing a
                    // password, and Highest runs it elevated.
                    td.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.S4U;
                    td.Principal.RunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest;

                    // Register the task in the underlying folder of Task Scheduler.

                    const string AlloabExchangeFolder = "Alloantibody Exchange";
                    // The task and its folder share one name, and the failure cleanup below relies
                    // on that.
                    const string taskName = AlloabExchangeFolder;

                    var rootFolder = ts.RootFolder;
                    Microsoft.Win32.TaskScheduler.TaskFolder alloabFolder;

                    try
                    {
                        // The catch treats any failure of this lookup as a missing folder and
                        // creates the folder.
                        alloabFolder = rootFolder.SubFolders[AlloabExchangeFolder];
                    }
                    catch
                    {
                        alloabFolder = rootFolder.CreateFolder(AlloabExchangeFolder, null, true);
                    }

                    alloabFolder.RegisterTaskDefinition(taskName, td);
                }

                return true;
            }
            catch
            {
                 // Registration failed, so this block removes the task and its folder in a new
                 // session. Any error during removal is ignored, and the method still returns
                 // false.
                 using (Microsoft.Win32.TaskScheduler.TaskService ts = new()) {
                    try
                    {
                        const string AlloabExchangeFolder = "Alloantibody Exchange";
                        const string taskName = AlloabExchangeFolder;

                        var rootFolder = ts.RootFolder;
                        Microsoft.Win32.TaskScheduler.TaskFolder alloabFolder;

                        try
                        {
                            alloabFolder = rootFolder.SubFolders[AlloabExchangeFolder];
                        }
                        catch
                        {
                            // A missing folder is created first, only so that the two deletes
                            // below have a target.
                            alloabFolder = rootFolder.CreateFolder(AlloabExchangeFolder, null, true);
                        }
                        
                        // Passing false means neither delete throws when its target does not
                        // exist.
                        alloabFolder.DeleteTask(taskName, false);
                        rootFolder.DeleteFolder(AlloabExchangeFolder, false);
                    } catch (Exception)
                    {
                        //nothing to delete.
                    }
                    
                }
                return false;
            }

        }
    }
}
