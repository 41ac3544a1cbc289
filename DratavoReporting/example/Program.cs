using System;
using Dratavo.Reporting;

namespace LogWriterExample
{
    /// <summary>
    /// Throws and catches an exception, logs it with the app name given as the first argument,
    /// and prints where the log went.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                throw new InvalidOperationException("Example failure");
            }
            catch (Exception ex)
            {
                Console.WriteLine(LogWriter.LogUnhandledExceptionToFile(args[0], ex));
            }
        }
    }
}
