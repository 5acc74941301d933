using System;

namespace Alloantibody_Exchange_ETL_Helpers
{
    /// <summary>
    /// Appends a timestamped line to LogPath and also writes the message to the console.
    /// </summary>
    public class Log
    {
        internal string LogPath { get; set; }
        internal Log( DependencyInjector di)
        {
            LogPath = di.logPath;
        }

        internal void Write(string message)
        {
            // "hh" is a 12-hour clock with no AM/PM marker, so 01:00 and 13:00 look the same.
            var ls = DateTime.Now.ToString("yyyy-MM-dd hh:mm") + ":" + message + "\r\n";
            File.AppendAllText(LogPath, ls);
            Console.WriteLine(message);
        }
    }
}
