using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Text;

namespace AlraTix.Data
{
    /// <summary>
    /// Data helper
    /// </summary>
    public class DataHelper
    {
        private static string productName = "AlraTix Dental Software";
        private static string companyName = "AlraTix";
        private static PlatformTypes? platform;
        private static string userAppDataFolder;
        private static string commonAppDataFolder;
        private static string productFullName;
        private static string productSupportEmail;
        private static string companyAddress;
        private static string companyWebSite;
        private static string feedbackServiceUrl;
        private static string appFolder;
        private static string licenseFolder;
        private static string updatesFolder;
        private static string appEntryFile;
        private static string configFile;
        private static string devicesFile;
        private static string viewProfilesFile;
        private static string reportQueryStateFile;

        private static readonly AutoResetEvent appStartEvent = new AutoResetEvent(false);
        private static readonly AutoResetEvent appFinishEvent = new AutoResetEvent(false);
        private static int appFinishResult;
        private static StringBuilder appFinishOutput;

        /// <summary>
        /// Platform
        /// </summary>
        public static PlatformTypes Platform
        {
            get
            {
                // Detection runs once and the result is cached. On non-Windows it starts a
                // blocking uname process, so the first call can be slow.
                if (platform != null) return platform.Value;
                if (Path.DirectorySeparatorChar == '\\')
                {
                    platform = PlatformTypes.Windows;
                    return platform.Value;
                }
                else
                {
                    StringBuilder output = new StringBuilder();
                    // A non-zero exit code means Linux. If uname cannot start, the result is -1,
                    // so that also gives Linux.
                    if (RunApplication("uname", "-s", null, output, true, false) != 0)
                    {
                        platform = PlatformTypes.Linux;
                        return platform.Value;
                    }
                    else
                    {
                        // Captured lines end with a newline, so a first line such as "Darwin"
                        // still matches StartsWith.
                        platform = output.ToString().StartsWith("Darwin") ? PlatformTypes.MacOSX : PlatformTypes.Linux;
                        return platform.Value;
                    }
                }
            }
        }

        /// <summary>
        /// True if windows platfomr
        /// </summary>
        public static bool IsWindows
        {
            // This is worked out on every call and does not read the cached platform value.
            get { return Path.DirectorySeparatorChar == '\\'; }
        }

        /// <summary>
        /// Product name
        /// </summary>
        public static string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        /// <summary>
        /// Product full name
        /// </summary>
        public static string ProductFullName
        {
            // A null or empty full name falls back to ProductName.
            get { return string.IsNullOrEmpty(productFullName) ? productName : productFullName; }
            set { productFullName = value; }
        }

        /// <summary>
        /// Product support email address
        /// </summary>
        public static string ProductSupportEmail
        {
            get { return productSupportEmail; }
            set { productSupportEmail = value; }
        }

        /// <summary>
        /// Company name
        /// </summary>
        public static string CompanyName
        {
            get { return companyName; }
            set { companyName = value; }
        }

        /// <summary>
        /// Company address
        /// </summary>
        public static string CompanyAddress
        {
            get { return companyAddress; }
            set { companyAddress = value; }
        }

        /// <summary>
        /// Company web site
        /// </summary>
        public static string CompanyWebSite
        {
            get { return companyWebSite; }
            set { companyWebSite = value; }
        }

        /// <summary>
        /// Feedback service url
        /// </summary>
        public static string FeedbackServiceUrl
        {
            get { return feedbackServiceUrl; }
            set { feedbackServiceUrl = value; }
        }

        /// <summary>
        /// User application data folder
        /// </summary>
        public static string UserAppDataFolder
        {
            get
            {
                // The path is built once, on first access, from the company and product names at
                // that moment. Changing CompanyName or ProductName later does not move it.
                // Example: AppData\AlraTix\AlraTix Dental Software.
                if (string.IsNullOrEmpty(userAppDataFolder))
                {
                    userAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    userAppDataFolder = Path.Combine(userAppDataFolder, companyName);
                    userAppDataFolder = Path.Combine(userAppDataFolder, productName);
                }
                return userAppDataFolder;
            }
        }

        /// <summary>
        /// Common application data folder
        /// </summary>
        public static string CommonAppDataFolder
        {
            get
            {
                // This follows the same rule as UserAppDataFolder but under CommonApplicationData.
                // It has no setter, so it can only change through the names before first use.
                if (string.IsNullOrEmpty(commonAppDataFolder))
                {
                    commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataFolder = Path.Combine(commonAppDataFolder, companyName);
                    commonAppDataFolder = Path.Combine(commonAppDataFolder, productName);
                }
                return commonAppDataFolder;
            }
        }

        /// <summary>
        /// Application folder
        /// </summary>
        public static string AppFolder
        {
            get
            {
                if (string.IsNullOrEmpty(appFolder))
                {
                    // GetEntryAssembly can return null, for example under an unmanaged host. The
                    // empty result is not kept, so this lookup runs again on every get.
                    // LocaleFolder then becomes the relative path "locale".
                    Assembly asm = Assembly.GetEntryAssembly();
                    appFolder = (asm == null) ? string.Empty : Path.GetDirectoryName(asm.Location);
                }
                return appFolder;
            }
            set
            {
                appFolder = value;
            }
        }

        /// <summary>
        /// Application locale folder
        /// </summary>
        public static string LocaleFolder
        {
            get { return Path.Combine(AppFolder, "locale"); }
        }
        
        /// <summary>
        /// License folder
        /// </summary>
        public static string LicenseFolder
        {
            get
            {
                // Setting this to null or empty restores the shared data folder on the next get.
                if (string.IsNullOrEmpty(licenseFolder))
                    licenseFolder = CommonAppDataFolder;
                return licenseFolder;
            }
            set
            {
                licenseFolder = value;
            }
        }

        /// <summary>
        /// Updates folder
        /// </summary>
        public static string UpdatesFolder
        {
            get
            {
                if (string.IsNullOrEmpty(updatesFolder))
                    updatesFolder = Path.Combine(CommonAppDataFolder, "Updates");
                return updatesFolder;
            }
            set
            {
                updatesFolder = value;
            }
        }

        /// <summary>
        /// Application entry file
        /// </summary>
        public static string AppEntryFile
        {
            get
            {
                if (string.IsNullOrEmpty(appEntryFile))
                {
                    Assembly asm = Assembly.GetEntryAssembly();
                    appEntryFile = (asm == null) ? string.Empty : Path.GetFileName(asm.Location);
                }
                return appEntryFile;
            }
            set
            {
                appEntryFile = value;
            }
        }

        /// <summary>
        /// Global config file
        /// </summary>
        public static string ConfigFile
        {
            get
            {
                if (string.IsNullOrEmpty(configFile))
                    configFile = UserAppDataFolder + ".config";
                return configFile;
            }
            set
            {
                configFile = value;
            }
        }

        /// <summary>
        /// Acquisition devices file
        /// </summary>
        public static string DevicesFile
        {
            get
            {
                if (string.IsNullOrEmpty(devicesFile))
                    devicesFile = Path.Combine(UserAppDataFolder, "devices.xml");
                return devicesFile;
            }
            set
            {
                devicesFile = value;
            }
        }

        /// <summary>
        /// Views profile file
        /// </summary>
        public static string ViewProfilesFile
        {
            get
            {
                if (string.IsNullOrEmpty(viewProfilesFile))
                    viewProfilesFile = Path.Combine(UserAppDataFolder, "viewprofiles.xml");
                return viewProfilesFile;
            }
            set
            {
                viewProfilesFile = value;
            }
        }

        /// <summary>
        /// Reports query stats file
        /// </summary>
        public static string ReportQueryStateFile
        {
            get
            {
                if (string.IsNullOrEmpty(reportQueryStateFile))
                    reportQueryStateFile = Path.Combine(UserAppDataFolder, "reportqueries.xml");
                return reportQueryStateFile;
            }
            set
            {
                reportQueryStateFile = value;
            }
        }

        /// <summary>
        /// Runs the given dot net application in a new thread
        /// </summary>
        /// <returns>Process result</returns>
        public static int RunApplication(string fileName)
        {
            return RunApplication(fileName, string.Empty, null, null, false, true);
        }

        /// <summary>
        /// Runs the given application in a new thread
        /// </summary>
        /// <returns>Process result</returns>
        public static int RunApplication(string fileName, bool isDotNet)
        {
            return RunApplication(fileName, string.Empty, null, null, false, isDotNet);
        }

        /// <summary>
        /// Runs a dot net application
        /// </summary>
        /// <returns>Process result</returns>
        public static int RunApplication(string fileName, string args)
        {
            return RunApplication(fileName, args, null, null, false, true);
        }

        /// <summary>
        /// Runs a dot net application
        /// </summary>
        /// <returns>Process result</returns>
        public static int RunApplication(string fileName, string args, bool isDotNet)
        {
            return RunApplication(fileName, args, null, null, false, isDotNet);
        }

        /// <summary>
        /// Runs the given application
        /// </summary>
        /// <param name="fileName">Application file name</param>
        /// <param name="args">Process start arguments</param>
        /// <param name="workingDir">Working directory</param>
        /// <param name="output">Process output</param>
        /// <param name="blocking">TRUE to block the thread until finish, FALSE otherwise</param>
        /// <param name="isDotNet">True for dot net applications</param>
        /// <returns>Process result</returns>
        public static int RunApplication(string fileName, string args, string workingDir, StringBuilder output, bool blocking, bool isDotNet)
        {
            // compute working directory if is null
            if (string.IsNullOrEmpty(workingDir))
            {
                // For a bare name such as "uname", GetFullPath resolves it against the current
                // directory, so that directory becomes the working directory.
                workingDir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            }

            // start the executor thread
            Thread thread = new Thread(new ParameterizedThreadStart(ProcessStarter));
            // The events and result fields are static and shared by every call. They are reset
            // before the thread starts so a signal left over from an earlier run cannot release
            // these waits.
            appStartEvent.Reset();
            appFinishEvent.Reset();
            appFinishOutput = output;
            appFinishResult = 0;
            thread.Start(new object[] { fileName, args, workingDir, blocking, isDotNet });
            // The finally block in ProcessStarter always sets this event, so the wait returns even
            // when Start throws.
            appStartEvent.WaitOne();
            // Non-blocking calls return 0 here without waiting for the process or its exit code,
            // or -1 when it could not start.
            if (blocking) appFinishEvent.WaitOne();
            return appFinishResult;
        }

        private static void ProcessStarter(object parameters)
        {
            object[] parms = (object[])parameters;
            string fileName = (string)parms[0];
            string args = (string)parms[1];
            string workingDir = (string)parms[2];
            bool blocking = (bool)parms[3];
            bool isDotNet = (bool)parms[4];
            Process proc = null;

            try
            {
                // create the process instance
                proc = new Process();
                // On Windows isDotNet is ignored and the file is started directly.
                if (IsWindows)
                    proc.StartInfo = new ProcessStartInfo(fileName, args);
                else
                {
                    if (isDotNet)
                        proc.StartInfo = new ProcessStartInfo("mono", "--debug " + fileName.Replace(" ", "\\ ") + " " + args);
                    else
                        proc.StartInfo = new ProcessStartInfo(fileName, args);
                }
                proc.StartInfo.WorkingDirectory = workingDir;
                // Redirecting streams requires UseShellExecute to be false.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.CreateNoWindow = true;

                // Output and error are captured only for blocking calls. The output builder is
                // ignored otherwise.
                if (blocking)
                {
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.OutputDataReceived += outputDataReceived_static;
                    proc.ErrorDataReceived += errorDataReceived_static;
                    proc.EnableRaisingEvents = true;
                }

                proc.Start();
                // Setting the event here releases the caller as soon as the process starts, before
                // it exits.
                appStartEvent.Set();

                if (blocking)
                {
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous reads to reach
                    // end of stream, so the builder is complete when the caller wakes.
                    proc.WaitForExit();
                    appFinishResult = proc.ExitCode;
                    proc.Close();
                }
            }
            catch (Exception) { appFinishResult = -1; }
            finally
            {
                // An exception from Start is caught and the result is -1, so a process that failed
                // to start does not pass for a clean exit. The process object is released either way.
                appStartEvent.Set();
                appFinishEvent.Set();
                if (proc != null) proc.Close();
            }
        }

        private static void errorDataReceived_static(object sender, DataReceivedEventArgs e)
        {
            // Empty lines are dropped, including the null that marks end of stream. Error and
            // output lines go into the same builder in the order they arrive.
            if (string.IsNullOrEmpty(e.Data)) return;
            // A null builder means the caller did not want the text, so lines are read and
            // discarded.
            if (appFinishOutput == null) return;
            // Output and error lines arrive on two threads, so the builder is locked.
            lock (appFinishOutput) appFinishOutput.AppendFormat("{0}{1}", e.Data, Environment.NewLine);
        }

        private static void outputDataReceived_static(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            if (appFinishOutput == null) return;
            lock (appFinishOutput) appFinishOutput.AppendFormat("{0}{1}", e.Data, Environment.NewLine);
        }
    }
}
