/*
 * Appends comma-separated lines to a text log file that stays open for the logger's lifetime.
 * addEntry writes a four-character code and an eight-digit key along with the entry. addBasicEntry
 * writes only date, time, severity and text. Both lock the instance, so threads sharing one logger
 * do not interleave lines. close must be called last.
 */
using System;
using System.IO;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
    public class Logger
    {
        public enum Severity { Debug, Info, Warning, Error, Critical };
        
        StreamWriter logFile;
        /// <summary>
        /// Indexed by the Severity value, so its order must match the enum: Debug gives "DBUG" and
        /// Critical gives "CRIT".
        /// </summary>
        string[] severityString;

        public Logger( string logName )
        {
            logFile = File.AppendText( logName );
            severityString = new string[] {"DBUG", "INFO", "WARN", "*ERR", "CRIT"};
        }

        public void addEntry( string mls, Int32 key, Severity level, string description )
        {
            DateTime now = DateTime.Now;

            // Day and month names use the current culture.
            string date = now.ToString("ddd MMM dd yyyy");
            string time = now.ToString("HH:mm:ss");

            // Any code that is not exactly four characters is logged as "????".
            if( mls.Length != 4 )
                mls = "????";

            lock( this )
            {
                // {3:d8} zero-pads the key: 42 is written as 00000042.
                logFile.WriteLine( "{0},  {1},  {2},  {3:d8},  {4},  {5}",
                    date, time, mls, key, severityString[(int)level], description );
                logFile.Flush();		// reflects log on update without delay because not OS resource
            }
        }

        public void addBasicEntry( Severity level, string description )
        {
            DateTime now = DateTime.Now;

            string date = now.ToString( "ddd MMM dd yyyy" );
            string time = now.ToString( "HH:mm:ss" );

            lock( this )
            {
                logFile.WriteLine( "{0},  {1},  {2},  {3}",
                    date, time, severityString[(int)level], description );
                logFile.Flush();		// reflects log on update without delay because not OS resource
            }
        }

        public void close()
        {
            logFile.Flush();
            logFile.Close();
        }

    }
}
