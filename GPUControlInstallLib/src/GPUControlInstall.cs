/*
 * Custom installer actions for a setup package: before install, it detects a quiet install from
 * the UILevel parameter, checks for administrator rights and for a configuration file in a Data
 * folder beside the setup source, and fails the install if either check fails. After commit, it
 * stops the running UI process, checks the configuration again, and runs the first helper
 * executable in the install folder with the Data folder path. Before uninstall, it runs every
 * matching helper with an uninstall switch and then stops the UI. The quiet flag set by
 * OnBeforeInstall decides in OnCommitted whether errors go to a message box or to a timestamped
 * log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Security.Principal;
namespace GPUControlInstallLib
{
    [RunInstaller(true)]
    public class GPUControlInstall : System.Configuration.Install.Installer
    {
        /// <summary>
        /// File name the install folder is searched for; matching is by a case-insensitive
        /// ends-with test, so any file whose name ends with this string counts.
        /// </summary>
        private static readonly string _installerHelperFile = "GPUTweakInstaller.exe";
        private static readonly string _dataFolder = "Data";
        private static readonly string _settingXml = "GPUOverClockConfig.xml";
        private static readonly string _settingTxt = "GPUOverClockConfig.txt";
        /// <summary>
        /// Parent of the shared Documents folder plus a fixed subfolder; for example
        /// "C:\Users\Public\Documents" gives a folder directly under "C:\Users\Public".
        /// </summary>
        private static readonly string _appPath = Path.Combine(new System.IO.DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)).Parent.FullName, @"GPU Tweak");
        /// <summary>
        /// Built once when the type is first used, so every log line written by this process goes
        /// to the same file, stamped in yyyyMMdd_HH_mm_ss form.
        /// </summary>
        private static readonly string _silentInstallLogFile = Path.Combine(_appPath, string.Format("GPUTweakLog_{0}.txt", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")));
        /// <summary>
        /// Set only by OnBeforeInstall and read by OnCommitted; if the UILevel parameter is missing
        /// or not a number it stays false.
        /// </summary>
        private bool _isSilentInstall = false;

        #region MessageBox Function
        /// <summary>
        /// Win32 message box style bits, combined with a bitwise OR: the lowest hex digit picks the
        /// buttons and the next one the icon, so aliases such as IconError share a value with
        /// IconHand.
        /// </summary>
        [Flags]
        public enum MessageBoxOptions : uint
        {
            OkOnly = 0x00000000,
            OkCancel = 0x00000001,
            AbortRetryIgnore = 0x00000002,
            YesNoCancel = 0x00000003,
            YesNo = 0x00000004,
            RetryCancel = 0x00000005,
            CancelTryContinue = 0x00000006,
            IconHand = 0x00000010,
            IconQuestion = 0x00000020,
            IconExclamation = 0x00000030,
            IconAsterisk = 0x00000040,
            UserIcon = 0x00000080,
            IconWarning = IconExclamation,
            IconError = IconHand,
            IconInformation = IconAsterisk,
            IconStop = IconHand,
            DefButton1 = 0x00000000,
            DefButton2 = 0x00000100,
            DefButton3 = 0x00000200,
            DefButton4 = 0x00000300,
            ApplicationModal = 0x00000000,
            SystemModal = 0x00001000,
            TaskModal = 0x00002000,
            Help = 0x00004000,
            NoFocus = 0x00008000,
            SetForeground = 0x00010000,
            DefaultDesktopOnly = 0x00020000,
            Topmost = 0x00040000,
            Right = 0x00080000,
            RTLReading = 0x00100000,
        }

        /// <summary>
        /// Win32 button results: Ok is 1 and the others count up from it, so Cancel is 2 and
        /// Continue is 11.
        /// </summary>
        public enum MessageBoxResult : uint
        {
            Ok = 1,
            Cancel,
            Abort,
            Retry,
            Ignore,
            Yes,
            No,
            Close,
            Help,
            TryAgain,
            Continue,
            Timeout = 32000
        }

        /// <summary>
        /// CharSet.Auto binds the Unicode form of the call on current Windows; options are passed
        /// as an int, so callers cast the combined enum.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Auto)]
        public static extern MessageBoxResult MessageBox(IntPtr hWnd, String text, String caption, int options);
        #endregion

        public GPUControlInstall()
        {
        }

        //Override the 'Commit' method
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }

        //Override the 'Rollback' method
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        //Override the 'OnBeforeInstall' method
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            string v_sourceDir = string.Empty;
            string silentMode = string.Empty;

            try
            {
                // Guards against a missing Context; a missing key gives null, which later fails to
                // parse and leaves the install counted as not quiet.
                silentMode = Context.Parameters["UILevel"];
            }
            catch (Exception)
            { }

            // The log folder is created before any log write, because appending to a file in a
            // missing folder would fail and write_file would drop the line.
            if (!Directory.Exists(_appPath))
            {
                try
                {
                    Directory.CreateDirectory(_appPath);
                }
                catch { }
            }
            
            int silentLevel = int.MinValue;
            if (int.TryParse(silentMode, out silentLevel))
            {
                // With Windows Installer UILevel values, 2 (no UI) and 3 (basic UI) count as
                // quiet, while 4 or 5 show dialogs, so "2" sets the flag and "5" clears it.
                if (silentLevel <= 3)
                {
                    _isSilentInstall = true;
                    if (!IsAdmin())
                    {
                        // No Administrative permission
                        MessageBox(IntPtr.Zero, "please silent-install BRIVERIA GPU Tweak with administrative privilege", "", (int)(MessageBoxOptions.Topmost | MessageBoxOptions.SystemModal | MessageBoxOptions.OkCancel));
                        // The install exception stops the install here; the installer then rolls
                        // back.
                        throw new InstallException("please silent-install BRIVERIA GPU Tweak with administrative privilege");
                    }
                    else
                    {
                        write_file(_silentInstallLogFile, "This is silent install mode");
                    }
                }
                else
                {
                    _isSilentInstall = false;
                }
            }

            try
            {
                // GetDirectoryName drops any trailing separator, so a SourceDir of "D:\Setup\"
                // becomes "D:\Setup" and the config is looked for in "D:\Setup\Data".
                v_sourceDir = Path.GetDirectoryName(this.Context.Parameters["SourceDir"]);
            }
            catch (Exception)
            { }

            string v_dataFolder = Path.Combine(v_sourceDir, _dataFolder);
            string configPathTxt = Path.Combine(v_dataFolder, _settingTxt);
            string configPathXml = Path.Combine(v_dataFolder, _settingXml);

            // Either the text or the XML configuration is enough; only when both are absent does
            // the install stop.
            if (!File.Exists(configPathTxt) && !File.Exists(configPathXml))
            {
                if (!_isSilentInstall)
                {
                    MessageBox(IntPtr.Zero, "BRIVERIA GPU Tweak could not be installed because the configuration file is missing or corrupt", "", (int)(MessageBoxOptions.Topmost | MessageBoxOptions.SystemModal | MessageBoxOptions.OkCancel));
                }
                else
                {
                    write_file(_silentInstallLogFile,"BRIVERIA GPU Tweak could not be installed because the configuration file is missing or corrupt");
                }

                // Thrown in both quiet and interactive modes, after the message has been shown or
                // logged.
                throw new InstallException("BRIVERIA GPU Tweak could not be installed because the configuration file is missing or corrupt");
            }

            // Reached only when neither failure path above has thrown.
            base.OnBeforeInstall(savedState); 
        }

        //Override the 'OnCommitted' method
        protected override void OnCommitted(System.Collections.IDictionary savedState)
        {
            string targetPath = this.Context.Parameters["AssemblyPath"];
            string targetDir = Path.GetDirectoryName(targetPath);
            // The file list is taken from the folder that holds this installer assembly, which is
            // where the helper executable is looked for below.
            string[] files = Directory.GetFiles(targetDir);

            // Kill the UI
            try
            {
                Process[] processlist = Process.GetProcessesByName("GPUTweak");
                if (processlist.Length > 0)
                {
                    foreach (Process theprocess in processlist)
                    {
                        theprocess.Kill();
                    }
                }
                // Gives the killed processes half a second to exit before the helper runs and
                // touches the same files.
                Thread.Sleep(500);
            }
            catch
            { }

            string v_sourceDir = string.Empty;
            try
            {
                v_sourceDir = Path.GetDirectoryName(this.Context.Parameters["SourceDir"]);
            }
            catch (Exception)
            { }

            string v_dataFolder = Path.Combine(v_sourceDir, _dataFolder);

            if (_isSilentInstall)
            {
                write_file(_silentInstallLogFile, string.Format("Current Source Folder : {0}, DataFolder : {1}", v_sourceDir, v_dataFolder));
            }
            else
            { 
                Directory.Exists(v_dataFolder); 
            }

            string configPathTxt = Path.Combine(v_dataFolder, _settingTxt);
            string configPathXml = Path.Combine(v_dataFolder, _settingXml);

            // Same configuration check as before install; here a failure calls Rollback and
            // returns without calling base.OnCommitted, so the Committed event is not raised.
            if (!File.Exists(configPathTxt) && !File.Exists(configPathXml))
            {
                if (!_isSilentInstall)
                {
                    MessageBox(IntPtr.Zero, "BRIVERIA GPU Tweak could not be installed because the configuration file is missing or corrupt", "", (int)(MessageBoxOptions.Topmost | MessageBoxOptions.SystemModal | MessageBoxOptions.OkCancel));
                }
                else
                {
                    write_file(_silentInstallLogFile, "BRIVERIA GPU Tweak could not be installed because the configuration file is missing or corrupt");
                }

                this.Rollback(savedState);

                return;
            }

            string exe = _installerHelperFile.ToLower();
            foreach (string filename in files)
            {
                string name = Path.GetFileName(filename);
                // For example "gputweakinstaller.exe" and "setupgputweakinstaller.exe" both match
                // because the test is ends-with on the lower-cased name.
                if (name.ToLower().EndsWith(exe))
                {
                    Process proc = null;
                    // With a data folder of "D:\Setup\Data" this gives -Install
                    // DataFolder:"D:\Setup\Data"; the quotes keep paths with spaces as one
                    // argument.
                    string cmdLine = string.Format("-Install DataFolder:\"{0}\"", v_dataFolder);
                    try
                    {
                        proc = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = filename,
                                Arguments = cmdLine,
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                WorkingDirectory = targetDir,
                                Verb = "runas"
                            }
                        };
                        proc.Start();
                        // Blocks the commit until the helper ends; its exit code is not examined,
                        // so only a failure to start reaches the catch.
                        proc.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        // A quiet install logs the error instead of blocking on a box, and the
                        // commit fails.
                        if (_isSilentInstall)
                            write_file(_silentInstallLogFile, ex.Message);
                        else
                            System.Windows.Forms.MessageBox.Show(ex.Message);
                        throw new InstallException(ex.Message, ex);
                    }
                    finally
                    {
                        if (proc != null)
                        {
                            proc.Close();
                            proc = null;
                        }
                    }

                    // Only the first matching file is run during commit.
                    break;
                }
            }
            base.OnCommitted(savedState);
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            string targetPath = this.Context.Parameters["AssemblyPath"];
            System.Console.WriteLine("AssemblyPath = {0}", targetPath);
            string targetDir = Path.GetDirectoryName(targetPath);
            string[] files = Directory.GetFiles(targetDir);

            string exe = _installerHelperFile.ToLower();
            // Unlike commit, there is no break here, so every file whose path ends with the helper
            // name is run with the uninstall switch.
            foreach (string filename in files)
            {
                if (filename.ToLower().EndsWith(exe))
                {
                    Process proc = null;
                    try
                    {
                        proc = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = filename,
                                Arguments = "-uninstall",
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                WorkingDirectory = targetDir,
                                Verb = "runas"
                            }
                        };
                        proc.Start();
                        proc.WaitForExit();
                        proc.Close();
                    }
                    catch (Exception ex)
                    {
                        // The error is shown but not rethrown, so uninstall goes on to the next
                        // file and then stops the UI.
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                    }
                    // Short pause after each helper before the next one or the process kill below.
                    Thread.Sleep(300);
                }
            }
            
            // Kill the UI
            try
            {
                // The UI is stopped after the helpers have run, and any failure here is ignored so
                // uninstall still proceeds.
                Process[] processlist = Process.GetProcessesByName("GPUTweak");
                if (processlist.Length > 0)
                {
                    foreach (Process theprocess in processlist)
                    {
                        theprocess.Kill();
                    }
                }
            }
            catch
            { }
            base.OnBeforeUninstall(savedState);
        }

        /// <summary>
        /// Appends one line to the log, creating the file if needed and letting other readers open
        /// it meanwhile; any error is swallowed so logging never stops an install.
        /// </summary>
        private void write_file(string filePath, string message)
        {
            Stream stream = null;
            StreamWriter sw = null;
            try
            {
                stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                sw = new StreamWriter(stream);
                sw.WriteLine(message);
                sw.Flush();
            }
            catch
            { }
            finally
            {
                if (sw != null)
                {
                    // Closing the writer also closes the underlying stream; the stream is closed
                    // separately for the case where the writer was never created.
                    sw.Close();
                    sw = null;
                }
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }
        }

        /// <summary>
        /// Checks whether the current token is in the Administrators role; under UAC an
        /// administrator running without elevation gets false.
        /// </summary>
        private bool IsAdmin()
        {
#pragma warning disable 618
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
#pragma warning restore 618
        }
    }
}
