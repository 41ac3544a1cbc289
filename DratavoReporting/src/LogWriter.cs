using System;
using System.IO;

namespace Dratavo.Reporting
{
    /// <summary>
    /// Utility class for helping to log different types of events
    /// </summary>
    public class LogWriter
    {

        /// <summary>
        /// Writes the uncaught Exception message to a text file in the format 
        /// AppName-ExceptionLog-YYYYMMDDTHHMMSS.txt. First tries to write to the 
        /// local U share, falling back on the user's AppData folder if the U share
        /// is unavailable
        /// </summary>
        /// <param name="appName">Application name used as the start of the file name</param>
        /// <returns>A message giving the location of the file written to, or the 
        /// exception details if the file could not be written</returns>
        public static string LogUnhandledExceptionToFile(string appName, Exception ex)
        {
            string rootLogPath = System.IO.Path.Combine(@"U:", @"Software_Log_Files", @"CrashLogs");
            try
            {
                // CreateDirectory returns without error when the folder already exists, so only a
                // missing or inaccessible U: drive reaches the fallback below.
                Directory.CreateDirectory(rootLogPath); // silently contiue if it already exists
            }
            catch
            {
                // Try writing to LocalAppData\BrameNia\CrashLogs
                rootLogPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"BrameNia", @"CrashLogs");
            }

            // The timestamp has one-second resolution, so two crashes of the same app within a
            // second share a file name and the later write overwrites the earlier log.
            string errLogPath = System.IO.Path.Combine(rootLogPath,
                            appName + @"-ExceptionLog-" + DateTime.Now.ToString(@"yyyyMMddTHHmmss") + @".txt");
            try
            {
                // The fallback folder is created here, so a failure to create it also gives the
                // message below.
                Directory.CreateDirectory(rootLogPath);
                System.IO.File.WriteAllText(errLogPath, ex.ToString());
            }
            catch
            {
                // Returning the full exception text keeps the details visible even when no file
                // could be written.
                return @"Unable to write log file. Exception details: " + ex.ToString();
            }

            return @"An unexpected error occured. Log file written to " + errLogPath;
        }
    }
}
