using Alloantibody_Exchange_ETL_Helpers;

namespace Alloantibody_Exchange_ETL
{
    /// <summary>
    /// The daily ETL run that the scheduled task starts from the setup's folder.
    /// </summary>
    internal class Program
    {
        static void Main()
        {
            Helpers.API();
        }
    }
}
