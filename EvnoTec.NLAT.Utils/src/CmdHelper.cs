/*
 * Runs programs with a hidden window and returns what they print, and uses that to register a
 * service executable with InstallUtil and start it. InstallService uninstalls first, then
 * installs, ends every cmd process, waits one second and starts the service named after the
 * executable. Each step sits in an empty catch, so failures give the caller no sign.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace EvnoTec.NLAT.Utils
{
    public class CmdHelper
    {
        /// <summary>
        /// Builds the path from the Windows folder, such as "C:\WINDOWS", and the fixed v4.0
        /// InstallUtil path. Under Mono the Windows folder is "", so the path names no file.
        /// </summary>
        private static string _dotNetPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Microsoft.NET\\Framework" + "\\v4.0.30319\\InstallUtil.exe";
        
        public static void InstallService(string servicePath)
        {
            string Args = String.Format("\"{0}\"", servicePath);
            // The -U pass runs first so that a registration already in place is removed before
            // installing, followed by its 500 ms wait.
            UninstallService(servicePath);
            try
            {
                if (File.Exists(_dotNetPath))
                {
                    Cmd(_dotNetPath, Args);
                    // Ends every process named cmd on the machine, not only ones started here.
                    CloseProcess("cmd");
                }
            }
            catch { }
            try
            {
                Thread.Sleep(1000);
                // The service name is the file name without extension: C:\Svc\MySvc.exe gives
                // MySvc. If no service has that name, Status throws and the empty catch absorbs
                // it.
                ServiceController ctl = new ServiceController(Path.GetFileNameWithoutExtension(servicePath));
                // Only a stopped or stopping service is started; a running one is left alone.
                if (ctl != null && (ctl.Status.Equals(ServiceControllerStatus.Stopped) || ctl.Status.Equals(ServiceControllerStatus.StopPending)))
                {
                    ctl.Start();
                }
                ctl.Refresh();
            }
            catch
            {
            }
        }
        public static void UninstallService(string servicePath)
        {
            string Args = String.Format("-U \"{0}\"", servicePath);
            try
            {
                if (File.Exists(_dotNetPath))
                {
                    Cmd(_dotNetPath, Args);
                    CloseProcess("cmd");
                }
            }
            catch { }
            Thread.Sleep(500);
        }

        /// <summary>
        /// Sends each line to a hidden shell, then "exit" so that ReadToEnd can finish. Standard
        /// error is read in the background and dropped, so heavy error output can't block the shell.
        /// </summary>
        public static string Cmd(string[] cmd)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.StandardInput.AutoFlush = true;

            for (int i = 0; i < cmd.Length; i++)
            {
                p.StandardInput.WriteLine(cmd[i]);
            }

            p.StandardInput.WriteLine("exit");

            string ret = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            return ret;
        }

        /// <summary>
        /// Runs the program directly, without a shell, capturing only standard output. Reading it
        /// to the end before WaitForExit keeps a full output pipe from stalling the child.
        /// </summary>
        public static string Cmd(string cmd, string arg)
        {
            Process p = new Process();
            p.StartInfo.FileName = cmd;
            p.StartInfo.Arguments = arg;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            string ret = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            return ret;
        }

        /// <summary>
        /// Asks each process with the name to close its main window, and kills it when that request
        /// is not sent, as for a process with no window. Returns true if any process had the name.
        /// </summary>
        public static bool CloseProcess(string ProcName)
        {
            bool result = false;
            Process[] localByName = Process.GetProcessesByName(ProcName);
            if (null != localByName && localByName.Length > 0)
            {
                result = true;
                foreach (Process _pro in localByName)
                {
                    if (!_pro.CloseMainWindow())
                    {
                        _pro.Kill();
                    }
                    _pro.Close();
                }
            }
            return result;
        }

        public static void StartProcess(string ProcPath)
        {
            Process.Start(ProcPath);
        }
    }
}
