/*
 * Stops running processes by executable name, either as the Exit-Process cmdlet or through the
 * internal ExitProcess helper, which Start-Execution also calls when an installer times out or its
 * detection file is found. The helper strips a trailing ".exe", looks up every process with that
 * name, and handles each match in turn. For each one it sleeps Delay seconds, kills it, waits up
 * to 10 seconds for it to exit, and then pauses 5 seconds. It expects GlobaleVariables.ACTION to
 * be set by a session, and it logs rather than rethrows any lookup or kill failure.
 */
using System;
using System.Management.Automation;
using System.Threading;
using System.Management;
using System.Diagnostics;

namespace Module
{
    public static class FctExitProcess
    {
        [Cmdlet(VerbsCommon.Exit, "Process")]
        public class ExitProcessCmd : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "Process to kill")]
            public string Name { get; set; }
            /// <summary>
            /// Delay is in seconds and is applied before each matched process is killed, not once
            /// for the whole call.
            /// </summary>
            [Parameter(Position = 1, Mandatory = false, HelpMessage = "Delay (secondes) before kill process")]
            public int Delay { get; set; } = 0;

            protected override void ProcessRecord()
            {
                ExitProcess(Name, Delay);
            }
        }
        /// <summary>
        /// Name may be given with or without ".exe". Delay defaults to 0, so calls from
        /// Start-Execution kill without waiting first.
        /// </summary>
        internal static void ExitProcess(string Name, int Delay = 0)
        {
            FctWriteLog.WriteLog("   o Exit-Process " + Name);

            // ACTION stays null until a session is started, so a null value is taken to mean no
            // session.
            if (GlobaleVariables.ACTION == null)
            {
                FctNewError.NewError("Exit-Process : Please Start-WAPSession before use this fonction.", 701, "Reboot and try again", 1);
            }

            if (string.IsNullOrEmpty(Name))
            {
                FctNewError.NewError("Exit-Process : Name property value is empty.", 702, "Reboot and try again", 3);
            }
            else
            {
                try
                {
                    // removing .exe
                    if (Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // GetProcessesByName expects names without an extension, so "Setup.EXE"
                        // becomes "Setup". The suffix test ignores case.
                        Name = Name.Substring(0, Name.Length - 4); // Remove ".exe"
                    }

                    // Get current process using the executable file
                    Process[] p = Process.GetProcessesByName(Name);
                    if (p.Length > 0)    // Es that process exist !
                    {
                        foreach (var process in p)
                        {
                            if (process.ProcessName != null)
                            {
                                // Example: with Delay 10 and three matching processes, the method
                                // sleeps 10 s before each kill, which is 30 s of delay plus the 5
                                // s pause after each process.
                                Thread.Sleep(1000 * Delay);                        // if we need to wait

                                FctWriteLog.WriteLog(string.Format("     > Kill Process :  {0} (PID : {1})", process.ProcessName, process.Id));
                                process.Kill();                                   // kill the process
                                // Kill only requests termination. Waiting up to 10 000 ms lets the
                                // next step start once the process is gone. A process still alive
                                // after that is only logged and is not retried.
                                bool exited = process.WaitForExit(10000);   // returns true if it exited in 10s
                                if (!exited)
                                {
                                    FctWriteLog.WriteLog("     > " + process.ProcessName + " is still running !");
                                }

                                // wait few seconds after closed - maybe some process need few seconds before restart
                                Thread.Sleep(5000); // wait few second before next process
                            }
                        }
                    }
                    else
                    {
                        FctWriteLog.WriteLog("     > " + Name + " not found");
                    }
                }
                catch
                {
                    // Any exception from the lookup or from Kill lands here, for example a process
                    // that exits between enumeration and Kill. It is logged as not running and
                    // nothing is rethrown.
                    FctWriteLog.WriteLog("Exit-Process : " + Name + " is not running");
                    Thread.Sleep(5000); // wait few second before next process
                }
            }
        }
    }
}
