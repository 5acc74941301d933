using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange_Setup_Helpers
{
    public class SetupHelpersDebug
    {
        public static Dictionary<string, string> VerifyCode(string code)
        {
            // Waits two seconds before returning, which is longer than the other stubs.
            System.Threading.Thread.Sleep(2000);

            Dictionary<string, string> result = new();

            // Changing the constant to 2 or 3 returns the server-error or invalid-code results.
            // Their "code" and "error" keys match SetupHelpersProd.VerifyCode.
            switch (1)
            {
                case 1:
                    result.Add("code", "true");
                    break;
                case 2:
                    result.Add("code", "false");
                    result.Add("error", "server");
                    break;
                case 3:
                    result.Add("code", "false");
                    result.Add("error", "invalidCode");
                    break;
                default:
                    result.Add("code", "unknown");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns at once, with no sleep, and never reads the connection string.
        /// </summary>
        public static bool VerifyBBISConnect(string connectionString)
        {
            switch (1)
            {
                case 1:
                    return true;
                case 2:
                    return false;
                default:
                    return false;
            }
        }

        public static bool VerifyServerRead()
        {
            System.Threading.Thread.Sleep(500);
            switch (1)
            {
                case 1:
                    return true;
                case 2:
                    return false;
                default:
                    return false;
            }
        }

        public static bool VerifyServerWrite()
        {
            System.Threading.Thread.Sleep(500);
            switch (1)
            {
                case 1:
                    return true;
                case 2:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true without creating any scheduled task.
        /// </summary>
        public static bool SetupTaskScheduler()
        {
            System.Threading.Thread.Sleep(100);
            switch (1)
            {
                case 1:
                    return true;
                case 2:
                    return false;
                default:
                    return false;
            }
        }
    }
}
