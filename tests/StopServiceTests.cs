/*
 * Runs VG_StopService.exe under mono against a Mono registry kept in a temporary folder, then
 * checks the service's Status value and the trace files the program wrote. Run clears and seeds
 * the service key and the Tracing key (logfile, reporting), starts the program, waits for it to
 * exit, and reads back and deletes the service key. Each test gets a fresh random trace folder,
 * which Dispose removes. The static constructor sets MONO_REGISTRY_PATH before any test touches
 * HKLM, so this process and the started program share that registry.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VG_StopService.Tests
{
    // One class, so that the tests, which share the service key and CommonApplicationData, run one
    // after another.
    public class StopServiceTests : IDisposable
    {
        const String ServiceKey = @"SYSTEM\CurrentControlSet\Services\Ippbx.VisualGroups.Reporting";
        const String TracingKey = @"Software\Velvodex\VisualGroups\Reporting\CurrentVersion\Tracing";
        const String StartLine = " 100 Stopping service from VG_StopService";
        const String ErrorLine = " 200 Error stopping service from VG_StopService:";

        /// <summary>
        /// Static, so it is created once per process and every test's registry writes land in the
        /// same folder.
        /// </summary>
        static readonly String RegistryFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Per instance and not created here: the program creates it when tracing, or a test writes
        /// a file at this path to block it.
        /// </summary>
        readonly String traceFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static StopServiceTests()
        {
            // Mono keeps HKLM under this folder, for this process and the program it starts.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
        }

        public void Dispose()
        {
            // The path may be a folder the program made or a file a test wrote. File.Delete does
            // not throw when nothing is there.
            if (Directory.Exists(traceFolder))
            {
                Directory.Delete(traceFolder, true);
            }
            File.Delete(traceFolder);
        }

        // Runs VG_StopService.exe as the README starts it, with the service in state status (null:
        // not installed) and the Tracing values logfile and reporting (logfile null: no Tracing key).
        // Returns the service's state afterwards.
        static String Run(String status, String logfile, String reporting = "0")
        {
            // The false argument makes this a no-op when the key is absent, so a key left by an
            // earlier test never leaks into this run.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(TracingKey, false);
            if (status != null)
            {
                SetValue(ServiceKey, "Status", status);
            }
            if (logfile != null)
            {
                SetValue(TracingKey, "logfile", logfile);
                SetValue(TracingKey, "reporting", reporting);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "VG_StopService.exe");
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;
            // With UseShellExecute false, the child inherits this process's environment, including
            // MONO_REGISTRY_PATH. MONO_IOMAP=all lets Mono resolve the backslash paths the program
            // is given, such as LogFile.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(startInfo).WaitForExit();
            RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(ServiceKey);
            // Null means the service key does not exist after the run, as when the service was
            // never installed.
            String result = serviceKey == null ? null : serviceKey.GetValue("Status").ToString();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            return result;
        }

        static void SetValue(String keyName, String name, String value)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName);
            key.SetValue(name, value);
            key.Close();
        }

        // All that the run traced in the files of folder that fit pattern, file by file.
        static String Trace(String folder, String pattern = "*")
        {
            // Throws DirectoryNotFoundException if the program never created the folder, which
            // fails the calling test.
            return String.Join("\n", Directory.GetFiles(folder, pattern).Select(File.ReadAllText));
        }

        String TracesFolder
        {
            get { return Path.Combine(traceFolder, "traces"); }
        }

        String LogFile
        {
            // Built with backslashes, Windows style, as the program would see it on Windows;
            // MONO_IOMAP maps them.
            get { return traceFolder + @"\traces\reporting.log"; }
        }

        String Today
        {
            // Six digits, two each for year, month and day, matching the date part of the trace
            // file names.
            get { return DateTime.Now.ToString("yyMMdd"); }
        }

        [Theory]
        [InlineData("Running")]
        [InlineData("Paused")]
        public void RunningOrPausedServiceIsStopped(String status)
        {
            Assert.Equal("Stopped", Run(status, LogFile));
            Assert.Contains(StartLine, Trace(TracesFolder));
        }

        [Fact]
        public void ServiceInOtherStateIsLeftAlone()
        {
            // The program stops only Running or Paused services, so StartPending must survive and
            // trace no error.
            Assert.Equal("StartPending", Run("StartPending", LogFile));
            Assert.DoesNotContain(ErrorLine, Trace(TracesFolder));
        }

        [Fact]
        public void ServiceNotInstalledIsTracedAsError()
        {
            // With no service key, the stub's Status getter throws InvalidOperationException,
            // which the program traces as an error.
            Assert.Null(Run(null, LogFile));
            Assert.Contains(ErrorLine, Trace(TracesFolder));
        }

        [Fact]
        public void LogfileFolderIsCreatedAndTraced()
        {
            Run("Running", LogFile);
            String[] files = Directory.GetFiles(TracesFolder);
            Assert.Single(files);
            // Forward slash because GetFiles returns Linux paths; the last six digits are the
            // file's sequence part.
            Assert.Matches(@"/reporting-" + Today + @"-\d{6}\.log$", files[0]);
            Assert.Contains(StartLine, File.ReadAllText(files[0]));
        }

        [Theory]
        [InlineData(19999999, true)]
        [InlineData(20000000, false)]
        public void TodaysFileIsReusedWhileUnderLimit(long length, bool reused)
        {
            // Pre-creates today's file at a chosen size to probe the 20,000,000-byte limit: at
            // 19,999,999 bytes the program appends to it; at 20,000,000 it starts a second file.
            String todaysFile = Path.Combine(Directory.CreateDirectory(TracesFolder).FullName, "reporting-" + Today + "-000000.log");
            using (FileStream stream = File.Create(todaysFile))
            {
                stream.SetLength(length);
            }
            Run("Running", LogFile);
            Assert.Equal(reused, new FileInfo(todaysFile).Length > length);
            Assert.Equal(reused ? 1 : 2, Directory.GetFiles(TracesFolder).Length);
        }

        [Fact]
        public void LevelBelowZeroTracesNothing()
        {
            Run("Running", LogFile, "-1");
            // A reporting level of -1 must stop the program from creating even the trace folder.
            Assert.False(Directory.Exists(traceFolder));
        }

        [Theory]
        [InlineData("Velvodex", false, false)]
        [InlineData("MilaBex", true, false)]
        [InlineData("Velvodex", false, true)]
        public void WithoutTracingKeyOrLogfileFolderTraceGoesToDefaultFolder(String company, bool olderFolderExists, bool logfileFolderBlocked)
        {
            // Three cases: no Tracing key and no company folder; a MilaBex Traces folder already
            // present; a file blocking the logfile folder. Each must trace under
            // CommonApplicationData\<company>\Traces.
            String companyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company);
            bool existed = Directory.Exists(companyFolder);
            if (olderFolderExists)
            {
                Directory.CreateDirectory(Path.Combine(companyFolder, "Traces"));
            }
            try
            {
                if (logfileFolderBlocked)
                {
                    // A file stands where the logfile's folder is to be created.
                    File.WriteAllText(traceFolder, String.Empty);
                }
                Run("Running", logfileFolderBlocked ? LogFile : null);
                Assert.Contains(StartLine, Trace(Path.Combine(companyFolder, "Traces"), "visualgroups_reporting-" + Today + "-*.log"));
            }
            finally
            {
                // Removes the company folder only if this test created it, leaving one that
                // existed before untouched.
                if (!existed && Directory.Exists(companyFolder))
                {
                    Directory.Delete(companyFolder, true);
                }
            }
        }
    }
}
