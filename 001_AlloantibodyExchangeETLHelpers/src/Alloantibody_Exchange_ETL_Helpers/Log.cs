/*
 * Appends each message, prefixed with a minute-precision timestamp, to the file at logPath, and
 * echoes the message to the console.
 */
using System;

namespace Alloantibody_Exchange_ETL_Helpers
{
    public class Log
    {
        internal string LogPath { get; set; }
        internal Log( DependencyInjector di)
        {
            LogPath = di.logPath;
        }

        internal void Write(string message)
        {
            var ls = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ":" + message + "\r\n";
            File.AppendAllText(LogPath, ls);
            Console.WriteLine(message);
        }
    }
}
