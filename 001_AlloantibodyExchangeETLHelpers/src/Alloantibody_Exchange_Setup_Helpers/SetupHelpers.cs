/*
 * Routes each setup check to the debug stubs or to the production implementation according to the
 * debug flag. The one exception is IsUserAnAdmin, which always tests the real Windows identity.
 * Both sides return the same shapes, a keyed dictionary for the code check and booleans for the
 * rest, so callers can switch modes without other changes.
 */
using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange_Setup_Helpers
{
    public class SetupHelpers
    {
        public static Dictionary<string, string> VerifyCode(string code, DependencyInjector di, bool debug = false)
        {
            if(debug)
            {
                return SetupHelpersDebug.VerifyCode(code);
            }

            return SetupHelpersProd.VerifyCode(code, di);
        }

        public static bool VerifyBBISConnect(DependencyInjector di, bool debug = false)
        {
            if(debug)
            {
                // The debug stub receives only the connection string, not the whole
                // DependencyInjector.
                return SetupHelpersDebug.VerifyBBISConnect(di.ConnectionString);
            }
            
            return SetupHelpersProd.VerifyBBISConnect(di);
        }

        public static bool VerifyServerRead(DependencyInjector di, bool debug = false)
        {
            if(debug)
            {
                return SetupHelpersDebug.VerifyServerRead();
            }

            return SetupHelpersProd.VerifyServerRead(di);
        }

        public static bool VerifyServerWrite(DependencyInjector di, bool debug = false)
        {
            if (debug)
            {
                return SetupHelpersDebug.VerifyServerWrite();
            }

            return SetupHelpersProd.VerifyServerWrite(di);
        }

        public static bool IsUserAnAdmin()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // This tests the current process token, so under UAC a process that is not elevated
            // reports false even for an administrator account.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        public static bool SetupTaskScheduler(bool debug = false)
        {
            if (debug)
            {
                return SetupHelpersDebug.SetupTaskScheduler();
            }

            return SetupHelpersProd.SetupTaskScheduler();
        }
    }
}
