/*
 * Logs an error and, depending on its severity, the current action and the ScriptInfos.TU flag,
 * either ends the process with the given code or returns to the caller. NewError is the shared
 * error path for the other functions, and the New-Error cmdlet exposes it to PowerShell with the
 * same defaults. When ScriptInfos.TU is true nothing exits, even for critical errors: the first
 * code is kept in ScriptInfos.TU_ERRORCODE, so callers must handle NewError returning.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;

namespace Module
{
    public static class FctNewError
    {
        internal static void NewError(string Message, int Code = 500, string Solution = "Reboot and try again", int Severity = 1, int Wait = 0)
        {
            try
            {
                FctWriteLog.WriteLog($"", "White", false);

                if (string.IsNullOrEmpty(Message))
                {
                    Message = "Message Error empty";
                }

                // Severities 1 to 3 are known. Any other value is logged as unknown and then
                // forced to 0, which the exit branch below treats like Critical.
                var severityMap = new Dictionary<int, string>
                {
                    { 1, "Critical" },
                    { 2, "Moderate" },
                    { 3, "Minor" }
                };

                if (severityMap.TryGetValue(Severity, out string severityLevel))
                {
                    FctWriteLog.WriteLog($"ERROR Severity {Severity} ({severityLevel}) : {Message}", "Red", false);
                }
                else
                {
                    FctWriteLog.WriteLog($"Unknown severity level.", "Red", false);
                    Severity = 0;
                    FctWriteLog.WriteLog($"ERROR : {Message}", "Red", false);
                }

                if (ScriptInfos.TU)
                {
                    // Only the first code is kept. Once TU_ERRORCODE is nonzero, later errors
                    // leave it unchanged.
                    if (ScriptInfos.TU_ERRORCODE == 0)
                    {
                        ScriptInfos.TU_ERRORCODE = Code;
                        FctWriteLog.WriteLog($"TEST UNITAIRE : GlobaleVariables.TU_ERRORCODE = {Code}", "White", true);
                    }
                }
                // for Severity 1: Critical -> stop execution
                // for Severity 2: Moderate -> stop execution if we are in the package deployment process
                else if (Severity == 0 || Severity == 1 || (Severity == 2 && GlobaleVariables.ACTION == "INSTALL"))
                {
                    FctWriteLog.WriteLog($"SOLUTION  : {Solution}", "Red", false);
                    // X4 pads to at least four uppercase hex digits, so code 781 becomes 030D and
                    // the text reads 0x8007030D. The process still exits with the decimal code.
                    string ExitCode = $"0x8007{Code:X4}";
                    FctWriteLog.WriteLog($"Exit {Code} (Hex : {ExitCode})", "Red", false);
                    if (Wait > 0)
                    {
                        FctWriteLog.WriteLog($"Waiting {Wait} minutes before exit", "Red", false);
                        // Wait is in minutes. For example, 30 blocks the thread for 1,800,000 ms
                        // before exiting.
                        Thread.Sleep(Wait * 60000);
                    }
                    Environment.Exit(Code);
                }
                else
                {
                    FctWriteLog.WriteLog($"Script continue anyway because it is not critical", "Red", false);
                }

                FctWriteLog.WriteLog($" ", "Red", false);
            }
            catch (Exception e)
            {
                // Any exception above is printed to the console and swallowed, so the caller
                // continues.
                Console.WriteLine(e.ToString());
            }
        }

        // Function Cmdlet
        [Cmdlet(VerbsCommon.New, "Error")]
        public class NewErrorCmd : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "Error message to log")]
            public string Message { get; set; }

            [Parameter(Position = 1, Mandatory = false, HelpMessage = "Error code to exit")]
            public int Code { get; set; } = 500;

            [Parameter(Position = 2, Mandatory = false, HelpMessage = "Solution available to resolve this error")]
            public string Solution { get; set; } = "Reboot and try again";

            [Parameter(Position = 3, Mandatory = false, HelpMessage = "Error Severity (1, 2 or 3)")]
            public int Severity { get; set; } = 1;

            [Parameter(Position = 4, Mandatory = false, HelpMessage = "Waiting time in minute before exit")]
            public int Wait { get; set; } = 0;

            /// <summary>
            /// Runs once per pipeline record; the parameter defaults match those of NewError.
            /// </summary>
            protected override void ProcessRecord()
            {
                NewError(Message, Code, Solution, Severity, Wait);
            }
        }
    }
}
