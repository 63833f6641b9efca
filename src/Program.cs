/*
 * Stops the reporting Windows service if it is running or paused, waits up to 25 seconds for it to
 * reach Stopped, and writes a start line and any error to a trace log. Every log call first reads
 * the log path and level from the registry, and falls back to a Traces folder under common
 * application data. The path gets a module-YYMMDD-HHMMSS.log name whose time comes from an
 * existing file of today under 20,000,000 bytes, so entries keep going to one file until it
 * outgrows that limit. Every logging failure is swallowed.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.ServiceProcess;

namespace VG_StopService
{
    class Program
    {
        static void Main(string[] args)
        {
            // Level 0 is written whenever the registry level is 0 or more, including when the
            // level value is missing and stays 0. 100 is the tag written in front of the message.
            log_to_file("Stopping service from VG_StopService", 100, 0);

            ServiceController mServiceController = new ServiceController("Ippbx.VisualGroups.Reporting");
            try
            {
                // A service in any other state, such as Stopped or StartPending, is left alone and
                // nothing more is logged.
                if ((mServiceController.Status == ServiceControllerStatus.Running) | (mServiceController.Status == ServiceControllerStatus.Paused))
                {
                    mServiceController.Stop();
                    // If Stopped is not reached within 25 seconds this throws, so Close is skipped
                    // and the catch below logs the timeout with tag 200. A missing service also
                    // ends up there, since reading Status throws.
                    mServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 25));
                    mServiceController.Close();
                }
            }
            catch (Exception ex1)
            {
                log_to_file(String.Format("Error stopping service from VG_StopService: {0} ", ex1.Message), 200, 0);
            }
        }


        // **************************************************************************
        // Logging in File
        // **************************************************************************
        private static void log_to_file(string message, long pos, long messageloglevel)
        {
            // Check if log is enabled
            long loglevel = 0;
            String logfile = String.Empty;
            // Both values are resolved anew on every call. The same level check is made inside, so
            // a skipped message does no path work there either.
            get_log_environment(ref logfile, ref loglevel, messageloglevel);
            if (messageloglevel > loglevel)
            {
                return;
            }
            try
            {
                StreamWriter logstream = File.AppendText(logfile);
                // Each line holds the local time, the tag and the message, e.g. "<time> 100
                // Stopping service from VG_StopService".
                logstream.WriteLine("{0} {1} {2}", DateTime.Now, pos, message);
                logstream.Close();
            }
            catch (Exception)
            {
                // Ignore all fails
            }
        }


        /// <summary>
        /// Sets filetim to the time encoded in the name of a reusable log of today in map, or to
        /// the current time when there is none, so callers can rebuild that file name.
        /// </summary>
        private static void get_logfiletime(string map, string modulename, ref DateTime filetim)
        {
            DateTime now = DateTime.Now;
            filetim = now;
            // For module "app" this is "app-YYMMDD-" with a two-digit year, month and day, matched
            // case-insensitively anywhere in the path.
            String filepart = modulename + String.Format("-{0:00}{1:00}{2:00}-", now.Year % 100, now.Month, now.Day);
            try
            {
                foreach (String logfile in Directory.EnumerateFiles(map))
                {
                    if ((logfile.IndexOf(filepart, StringComparison.InvariantCultureIgnoreCase) >= 0) &&
                         logfile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            // File size is too small, no new log file
                            // Only files under 20,000,000 bytes are reused. If several match, the
                            // last one enumerated sets the time, so appends continue in that file
                            // until it grows past the limit.
                            if (new FileInfo(logfile).Length < 20000000)
                            {
                                // Names end in "-HHMMSS.log", so for "...-140509.log" the last ten
                                // characters are "140509.log" and these three reads give 14, 05
                                // and 09. A name that isn't numeric there throws, and the file is
                                // skipped.
                                Int32 hours = Convert.ToInt32(logfile.Substring(logfile.Length - 10, 2));
                                Int32 mins = Convert.ToInt32(logfile.Substring(logfile.Length - 8, 2));
                                Int32 secs = Convert.ToInt32(logfile.Substring(logfile.Length - 6, 2));

                                filetim = new DateTime(now.Year, now.Month, now.Day, hours, mins, secs);
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore all exceptions
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Enumeration failed, e.g. because map doesn't exist, so a new file named with the
                // current time is used.
                filetim = DateTime.Now;
            }
        }


        private static void get_log_environment(ref String logfile, ref long loglevel, long messageloglevel)
        {
            logfile = String.Empty;

            String foldername;
            Int32 pos = 0;
            string moduleName = String.Empty;
            DateTime now = DateTime.Now;
            try
            {
                // Read from Registry
                RegistryKey localMachineKey = Registry.LocalMachine;
                // OpenSubKey returns null for a missing key. The GetValue calls then throw and are
                // ignored, and Close throws into the outer catch, so the default folder is used
                // with level 0.
                RegistryKey velvodexKey = localMachineKey.OpenSubKey(@"Software\Velvodex\VisualGroups\Reporting\CurrentVersion\Tracing", RegistryKeyPermissionCheck.ReadSubTree);

                // Determine logfile first, it may save some work
                try
                {
                    logfile = velvodexKey.GetValue("logfile", String.Empty).ToString();
                }
                catch (Exception)
                {
                    // Ignore all exceptions
                }

                // Loglevel aus der Registry holen
                try
                {
                    // The value is read as text. An empty or non-numeric value throws and leaves
                    // the level at 0.
                    loglevel = Convert.ToInt32(velvodexKey.GetValue("reporting", String.Empty).ToString());
                }
                catch (Exception)
                {
                    // Ignore all exceptions
                }

                velvodexKey.Close();
                localMachineKey.Close();


                // Check if log is enabled
                if (messageloglevel > loglevel)
                {
                    // Returns with logfile still holding the raw registry value. The caller
                    // repeats the check and writes nothing.
                    return;
                }


                // logfile extension, modulename and path ?
                if ((logfile.Length > 4) && logfile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Without a backslash the registry value is kept as it is and opened relative
                    // to the current directory.
                    if (logfile.IndexOf(@"\") >= 0)
                    {
                        foldername = String.Empty;
                        try
                        {
                            pos = logfile.LastIndexOf(@"\");
                            // For "C:\Logs\app.log" (length 15, last backslash at 7) this takes 3
                            // characters from index 8, giving "app" without ".log".
                            moduleName = logfile.Substring(pos + 1, (logfile.Length - 5) - pos);
                            foldername = logfile.Substring(0, logfile.LastIndexOf(@"\"));
                            Directory.CreateDirectory(foldername);
                        }
                        catch (Exception)
                        {
                            // The folder can't be created: the outer catch leaves logfile empty, so
                            // the default folder is used.
                            logfile = String.Empty;
                            throw;
                        }

                        get_logfiletime(foldername, moduleName, ref now);
                        // Rebuilds the path in the same folder, e.g.
                        // "C:\Logs\app-YYMMDD-140509.log" when today's reusable file has the time
                        // 14:05:09.
                        logfile = logfile.Substring(0, pos) + String.Format(@"\{6}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log",
                                    now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second, moduleName);
                    }
                }
                else
                {
                    // The value is too short or doesn't end in ".log", so the default below
                    // applies.
                    logfile = String.Empty;
                }

            }
            catch (Exception)
            {
                // Ignore all exceptions
            }

            // Default environment
            try
            {
                if (logfile == String.Empty)
                {
                    Boolean oldlogfile = false;

                    // Use old foldername if it exists
                    foldername = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MilaBex\Traces";
                    // An existing MilaBex folder wins. The Velvodex folder is created only when
                    // MilaBex is absent.
                    if (Directory.Exists(foldername))
                    {
                        oldlogfile = true;
                    }
                    else
                    {
                        foldername = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Velvodex\Traces";
                        try
                        {
                            Directory.CreateDirectory(foldername);
                        }
                        catch (Exception ex)
                        {
                            logfile = String.Format("Error creating map {0}, {1}", foldername, ex);
                        }
                    }

                    moduleName = "reporting";
                    // The timestamp comes from today's files in foldername, the folder that
                    // oldlogfile names below.
                    get_logfiletime(foldername, moduleName, ref now);
                    // The folder name here is the same one chosen above, so the timestamp lookup
                    // and the file name point to one folder.
                    logfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                              String.Format(@"\{6}\Traces\visualgroups_reporting-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log",
                                            now.Year % 100, now.Month, now.Day, now.Hour, now.Minute,
                                            now.Second, oldlogfile ? "MilaBex" : "Velvodex");
                }
            }
            catch (Exception)
            {
                // Ignore all exceptions
            }
        }
    }

}
