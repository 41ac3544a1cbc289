/*
 * Checks where LogWriter.LogUnhandledExceptionToFile puts a crash log and what message it returns:
 * a U: folder first, then LocalApplicationData, and otherwise only the exception text. To reach a
 * later choice, a test puts a plain file where an earlier folder would be made.
 */
using System;
using System.IO;
using Dratavo.Reporting;
using Xunit;

namespace USBreezeViewer.Tests
{
    /// <summary>
    /// Each test runs in a folder of its own, with LocalApplicationData pointed into it. The
    /// tests of this class change the working directory and the environment, so they run one at
    /// a time.
    /// </summary>
    public class LogWriterTests : IDisposable
    {
        /// <summary>
        /// These field initializers run before the constructor changes the working directory and
        /// XDG_DATA_HOME, so they keep the values Dispose puts back.
        /// </summary>
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder,
        /// which Dispose removes with its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _dataHome;
        private readonly Exception _exception = new InvalidOperationException("Test failure");

        public LogWriterTests()
        {
            _dataHome = Directory.CreateDirectory(Path.Combine(_folder, "data")).FullName;
            // With this as the working directory, the relative path "U:" lands inside the test
            // folder on a system without drive letters.
            Directory.SetCurrentDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDirectory);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void WritesTheExceptionToTheUShare()
        {
            var message = LogWriter.LogUnhandledExceptionToFile("TestApp", _exception);

            var log = Assert.Single(Directory.GetFiles(Path.Combine("U:", "Software_Log_Files", "CrashLogs")));
            // The name is the app name, "-ExceptionLog-", eight digits, T, six digits and .txt,
            // and the file holds exactly the exception's ToString text.
            Assert.Matches(@"^TestApp-ExceptionLog-\d{8}T\d{6}\.txt$", Path.GetFileName(log));
            Assert.Equal(_exception.ToString(), File.ReadAllText(log));
            Assert.Equal("An unexpected error occured. Log file written to " + log, message);
        }

        [Fact]
        public void FallsBackToLocalAppDataWhenTheUShareCannotBeUsed()
        {
            // A plain file named U: keeps the U: log folder from being created, which forces the
            // fallback.
            File.WriteAllText("U:", "");

            var message = LogWriter.LogUnhandledExceptionToFile("TestApp", _exception);

            var log = Assert.Single(Directory.GetFiles(Path.Combine(_dataHome, "BrameNia", "CrashLogs")));
            Assert.Equal(_exception.ToString(), File.ReadAllText(log));
            Assert.Equal("An unexpected error occured. Log file written to " + log, message);
        }

        [Fact]
        public void ReturnsTheDetailsWhenNoLogFolderCanBeCreated()
        {
            File.WriteAllText("U:", "");
            // A file where the BrameNia folder would go blocks the second location too, so nothing
            // is written and the message carries the exception itself.
            File.WriteAllText(Path.Combine(_dataHome, "BrameNia"), "");

            var message = LogWriter.LogUnhandledExceptionToFile("TestApp", _exception);

            Assert.Equal("Unable to write log file. Exception details: " + _exception, message);
        }
    }
}
