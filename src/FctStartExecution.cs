/*
 * Starts an installer executable, an .msi or .msp package, or a Windows Installer uninstall by
 * product code, then optionally waits and turns the outcome into an integer. The Start-Execution
 * cmdlet forwards its parameters to StartExecution and writes the returned code to the pipeline.
 * StartExecution checks that exactly one of Exe or Msi is given and resolves the file through a
 * wildcard search. It then builds the msiexec command line from GlobaleVariables.ACTION and
 * SoftwareInfos. The program is launched either in the current account with a polling loop, or in
 * the logged-on user's session through native token calls. Timeouts and file detection end the
 * process through FctExitProcess.ExitProcess, and the failures detected here are reported through
 * FctNewError.NewError.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;

namespace Module
{
    public static class FctStartExecution 
    {
        [Cmdlet(VerbsLifecycle.Start, "Execution")]
        public class StartExecutionCmd : Cmdlet
        {
            /// <summary>
            /// Exe is a path whose file-name part may be a wildcard pattern such as
            /// "C:\pkg\setup*.exe". It must resolve to exactly one .exe file.
            /// </summary>
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "File Path to start .exe file.")]
            public string Exe { get; set; }
            /// <summary>
            /// Msi is either a path or pattern resolving to one .msi or .msp file, or a braced
            /// product code of 38 characters, which always produces an uninstall.
            /// </summary>
            [Parameter(Position = 1, Mandatory = false, HelpMessage = "File Path to start .msi file or Product Code (GUID).")]
            public string Msi { get; set; }
            [Parameter(Position = 2, Mandatory = false, HelpMessage = "Argument to use.")]
            public string Arg { get; set; } = "";
            /// <summary>
            /// With NoWait the call returns 0 soon after launch while the started process keeps
            /// running.
            /// </summary>
            [Parameter(Position = 3, Mandatory = false, HelpMessage = "If we do not want to wait until the end of the process. Usefull with WINDOWSCONTROL.")]
            public SwitchParameter NoWait { get; set; }
            /// <summary>
            /// Timeout is in minutes. A value of 0 makes StartExecution choose a default from
            /// ACTION.
            /// </summary>
            [Parameter(Position = 4, Mandatory = false, HelpMessage = "Time during installation can perform, after this time, we stop the process.")]
            public int Timeout { get; set; } = 0;
            /// <summary>
            /// Detect is a file path checked once per second. The file must appear for INSTALL and
            /// disappear for UNINSTALL.
            /// </summary>
            [Parameter(Position = 5, Mandatory = false, HelpMessage = "If the process start another process and stop. The software is not yet installed. Installation is performing in another process. We can wait until we detect a specific file.")]
            public string Detect { get; set; } = "";
            /// <summary>
            /// Wait is the number of seconds to sleep after the detection condition holds, before
            /// the launched executable is killed by name.
            /// </summary>
            [Parameter(Position = 6, Mandatory = false, HelpMessage = "To use with Detect argument")]
            public int Wait { get; set; } = 30;
            /// <summary>
            /// Context is compared case-sensitively, so any value other than exactly CURRENTUSER or
            /// LOGGEDUSER ends with error 738.
            /// </summary>
            [Parameter(Position = 7, Mandatory = false, HelpMessage = "CURRENTUSER/LOGGEDUSER - To start process in User Context (User must be logged). Detect and Wait arguments do not work with User Context.")]
            public string Context { get; set; } = "CURRENTUSER";
            [Parameter(Position = 8, Mandatory = false, HelpMessage = "Working Directory. Default Value : Exe directory location (only for exe, not for msi)")]
            public string WorkingDirectory { get; set; } = "";

            protected override void ProcessRecord()
            {
                // The integer result is emitted as pipeline output so scripts can branch on it: 0,
                // -1 or an installer exit code.
                WriteObject(StartExecution(Exe, Msi, Arg, NoWait.IsPresent, Timeout, Detect, Wait, Context, WorkingDirectory));
            }
        }
        /// <summary>
        /// Returns 0 on success or when not waiting. Returns -1 for validation, launch, timeout or
        /// unexpected errors, and the raw exit code for installer failures not treated as success.
        /// Arg and Timeout are reassigned locally while the command is built.
        /// </summary>
        internal static int StartExecution(string Exe, string Msi, string Arg = "", bool NoWait = false, int Timeout = 0, string Detect = "", int Wait = 30, string Context = "CURRENTUSER", string WorkingDirectory = "")
        {
            FctWriteLog.WriteLog("   o Start-Execution");

            if (GlobaleVariables.ACTION == null)
            {
                FctNewError.NewError("Start-Execution : Please Start-WAPSession before use this fonction.", 721, "Reboot and try again", 1);
            }

            // Any exception not handled by an inner branch, such as invalid path characters or
            // Process.Start failing, falls to the outer catch and yields -1 with error 720.
            try
            {
                // These locals start empty and are filled per branch. ExecutionDirectory becomes
                // the process working directory, and FileName the program that is actually
                // launched.
                string File = "";
                string FilePath = "";
                string FileName = "";
                string FileDirectory = "";
                string ExecutionDirectory = "";
                string FileExtension = "";

                // Throw error if neither exe nor msi, or both
                if (string.IsNullOrEmpty(Exe) && string.IsNullOrEmpty(Msi))
                {
                    FctNewError.NewError("Start-Execution : Exe and Msi properties are empty.", 722, "Reboot and try again", 2);
                    return -1;
                }
                else if (!string.IsNullOrEmpty(Exe) && !string.IsNullOrEmpty(Msi))
                {
                    FctNewError.NewError("Start-Execution : Please use only Exe or Msi arguments, not both.", 723, "Reboot and try again", 2);
                    return -1;
                }

                // For an EXE
                if (!string.IsNullOrEmpty(Exe))
                {
                    // For a bare name such as "setup.exe", GetDirectoryName returns an empty
                    // string. Directory.Exists then fails and the call ends with error 724, so Exe
                    // needs a directory part.
                    FileDirectory = Path.GetDirectoryName(Exe);
                    // WorkingDirectory only changes where the process runs. The file itself is
                    // still searched for in the directory taken from Exe.
                    if (!string.IsNullOrEmpty(WorkingDirectory))
                    {
                        ExecutionDirectory = WorkingDirectory;
                    }
                    else
                    {
                        ExecutionDirectory = FileDirectory;
                    }
                    File = Path.GetFileName(Exe);
                    
                    FctWriteLog.WriteLog("     # FileDirectory        : '" + FileDirectory + "'");
                    FctWriteLog.WriteLog("     # ExecutionDirectory   : '" + ExecutionDirectory + "'");
                    FctWriteLog.WriteLog("     # FilePattern          : '" + File + "'");

                    // verifier que le répertoire existe
                    if (!Directory.Exists(FileDirectory))
                    {
                        FctNewError.NewError("Start-Execution : The repertory does not exist '" + FileDirectory + "'", 724, "Reboot and try again", 2);
                        return -1;
                    }
                    // File is used as a search pattern, so "setup_v*.exe" matches "setup_v2.exe".
                    // Requiring exactly one match keeps the launched file unambiguous.
                    string[] files = Directory.GetFiles(FileDirectory, File);
                    if (files.Length > 1)
                    {
                        FctNewError.NewError("Start-Execution : More than 1 file match to File pattern.", 725, "Reboot and try again", 2);
                        return -1;
                    }
                    else if (files.Length == 0)
                    {
                        FctNewError.NewError("Start-Execution : No file match to pattern.", 726, "Reboot and try again", 2);
                        return -1;
                    }

                    // FilePath is the full path returned by GetFiles, so the launched FileName is
                    // absolute whatever the working directory is.
                    FilePath = files[0];
                    FileExtension = Path.GetExtension(FilePath);

                    FctWriteLog.WriteLog("     # File Found           : '" + FilePath + "'");
                    FctWriteLog.WriteLog("     # Extension            : '" + FileExtension + "'");


                    // ToUpper makes the extension check case-insensitive, so ".Exe" passes. A
                    // pattern that matches only, for example, a .bat or .msi file is rejected with
                    // error 727.
                    if(FileExtension.ToUpper() == ".EXE")
                    {
                        FileName = FilePath;
                    }
                    else
                    {
                        FctNewError.NewError("Start-Execution : This is not an exe file '" + Exe + "'", 727, "Reboot and try again", 2);
                        return -1;
                    }
                }
                // For a MSI    #####################################
                else if (!string.IsNullOrEmpty(Msi))
                {
                    // A braced GUID is 36 characters plus two braces, hence the length of 38. Only
                    // this shape is tested, not the hex digits inside.
                    if (Msi.StartsWith("{") && Msi.EndsWith("}") && Msi.Length == 38)
                    {
                        // c'est un product code
                        ExecutionDirectory = @"C:\Windows\System32";
                        FileName = "MsiExec.exe";
                        // Example: with a product code and Arg "PROP=1", the command becomes
                        // MsiExec.exe /x {code} PROP=1 /qn /norestart /L*v "<log
                        // folder>\<SoftwareInfos>-MSI-UNINSTALL.log". The uninstall switch is used
                        // whatever ACTION holds.
                        Arg = "/x " + Msi + " " + Arg + " /qn /norestart /L*v \"" + Fonctions.LogFolder() + @"\" + GlobaleVariables.SoftwareInfos + "-MSI-UNINSTALL.log" + "\"";
                    }
                    else
                    {
                        // ok c'est un msi
                        ExecutionDirectory = @"C:\Windows\System32";
                        // The package path goes through the same directory check and pattern
                        // search as Exe, with its own error numbers 728 to 730.
                        FileDirectory = Path.GetDirectoryName(Msi);
                        File = Path.GetFileName(Msi);

                        FctWriteLog.WriteLog("     # FileDirectory        : '" + FileDirectory + "'");
                        FctWriteLog.WriteLog("     # FilePattern          : '" + File + "'");

                        // verifier que le répertoire existe
                        if (!Directory.Exists(FileDirectory))
                        {
                            FctNewError.NewError("Start-Execution : The repertory does not exist '" + FileDirectory + "'", 728, "Reboot and try again", 2);
                            return -1;
                        }
                        string[] files = Directory.GetFiles(FileDirectory, File);
                        if (files.Length > 1)
                        {
                            FctNewError.NewError("Start-Execution : More than 1 file match to File pattern.", 729, "Reboot and try again", 2);
                            return -1;
                        }
                        else if (files.Length == 0)
                        {
                            FctNewError.NewError("Start-Execution : No file match to pattern.", 730, "Reboot and try again", 2);
                            return -1;
                        }

                        FilePath = files[0];
                        FileExtension = Path.GetExtension(FilePath);

                        FctWriteLog.WriteLog("     # File Found           : '" + FilePath + "'");
                        FctWriteLog.WriteLog("     # Extension            : '" + FileExtension + "'");


                        if (FileExtension.ToUpper() == ".MSI")
                        {
                            FileName = "MsiExec.exe";
                            // ACTION selects /i or /x. The caller's Arg sits between the quoted
                            // package path and the fixed silent, no-restart and verbose-log
                            // switches. If ACTION is neither INSTALL nor UNINSTALL, Arg stays as
                            // the caller passed it and MsiExec.exe runs with only those arguments.
                            if(GlobaleVariables.ACTION == "INSTALL")
                            {
                                // Example: /i "C:\pkg\app.msi" PROP=1 /qn /norestart /L*v "<log
                                // folder>\<SoftwareInfos>-MSI-INSTALL.log".
                                Arg = "/i \"" + FilePath + "\" " + Arg + " /qn /norestart /L*v \"" + Fonctions.LogFolder() + @"\" + GlobaleVariables.SoftwareInfos + "-MSI-INSTALL.log" + "\"";
                            }
                            else if (GlobaleVariables.ACTION == "UNINSTALL")
                            {
                                Arg = "/x \"" + FilePath + "\" " + Arg + " /qn /norestart /L*v \"" + Fonctions.LogFolder() + @"\" + GlobaleVariables.SoftwareInfos + "-MSI-UNINSTALL.log" + "\"";
                            }
                            
                        }
                        else if (FileExtension.ToUpper() == ".MSP")
                        {

                            // A patch is applied with /p on INSTALL, while UNINSTALL passes the
                            // .msp path to /x. The log file names are the same as in the .msi
                            // case.
                            FileName = "MsiExec.exe";
                            if (GlobaleVariables.ACTION == "INSTALL")
                            {
                                Arg = "/p \"" + FilePath + "\" " + Arg + " /qn /norestart /L*v \"" + Fonctions.LogFolder() + @"\" + GlobaleVariables.SoftwareInfos + "-MSI-INSTALL.log" + "\"";
                            }
                            else if (GlobaleVariables.ACTION == "UNINSTALL")
                            {
                                Arg = "/x \"" + FilePath + "\" " + Arg + " /qn /norestart /L*v \"" + Fonctions.LogFolder() + @"\" + GlobaleVariables.SoftwareInfos + "-MSI-UNINSTALL.log" + "\"";
                            }
                            
                        }
                        else
                        {
                            // Any other extension reaching this point, for example a pattern that
                            // matched a .exe, is refused here.
                            FctNewError.NewError("Start-Execution : This is not an msi/msp file, neither a Product Code (GUID) : '" + Msi + "'", 731, "Reboot and try again", 2);
                            return -1;
                        }
                    }
                }
                
                // Timeout
                if (Timeout == 0)
                {
                    // A caller-supplied Timeout is kept as it is. Only 0 picks a default: 20
                    // minutes for UNINSTALL, 120 otherwise.
                    if (GlobaleVariables.ACTION == "UNINSTALL")
                    {
                        Timeout = 20;
                    }
                    else
                    {
                        Timeout = 120;
                    }
                    // When ScriptInfos.TU is true, it overrides either default with 3 minutes. The
                    // line below is logged only when a default was chosen.
                    if (ScriptInfos.TU)
                    {
                        Timeout = 3;
                    }
                    FctWriteLog.WriteLog(string.Format("     # Timeout              : {0} min", Timeout));
                }

                // Launch exe #####################################    
                FctWriteLog.WriteLog("     # Command              : " + FileName + " " + Arg);
                // CURRENTUSER runs the program under the account of the PowerShell process itself,
                // through System.Diagnostics.Process.
                if (Context == "CURRENTUSER")
                {
                    FctWriteLog.WriteLog("     # Context              : " + Context + " (" + Fonctions.GetAccountName() + ")");
                    // dtStart is taken before launch, so the measured time includes process
                    // start-up. Both wait loops measure elapsed time against it.
                    DateTime dtStart = DateTime.Now;

                    // UseShellExecute must be false for output redirection to work. Leaving the
                    // using block disposes the Process object, which releases its resources but
                    // does not stop a program still running, as with NoWait.
                    using (Process p = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = FileName,
                            Arguments = Arg,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            WorkingDirectory = ExecutionDirectory
                        }
                    })
                    {
                        p.Start();
                        // Asynchronous reading keeps the redirected output pipe drained, so the
                        // child cannot stall on a full buffer. No handler is attached, so the
                        // lines are not logged.
                        p.BeginOutputReadLine();
                        FctWriteLog.WriteLog(string.Format("     > Start Process        : {0}  (ID: {1})", Path.GetFileNameWithoutExtension(FileName), p.Id));
                        if (!NoWait)
                        {
                            // Without Detect, the started process's own exit ends the wait. With
                            // Detect, the process is never checked for exit; only the file
                            // condition or the timeout ends the loop.
                            if (string.IsNullOrEmpty(Detect))
                            {
                                FctWriteLog.WriteLog("     ...");
                                // The loop polls once per second, so with Timeout 120 it checks
                                // about 7200 times before giving up.
                                do
                                {
                                    // dont stare to close to soon - need few trys
                                    Thread.Sleep(1000);

                                    // check the elapsed time against the timeout
                                    double Tempo = (DateTime.Now - dtStart).TotalMinutes;
                                    if (Tempo >= Timeout)
                                    {
                                        // ExitProcess kills every process sharing this name, not
                                        // only the one started here. It also pauses 5 s after each
                                        // kill before the timeout error is reported.
                                        FctExitProcess.ExitProcess(p.ProcessName);
                                        FctNewError.NewError(string.Format("Start-Execution : Timeout exceeded ( {0} minutes ) - Stop process ( {1} )", Timeout, p.ProcessName), 732, "Reboot and try again", 2);
                                        return -1;
                                    }

                                    // refresh the current process
                                    p.Refresh();
                                } while (!p.HasExited);

                                // ExitCode is read only after HasExited is true, which the loop
                                // condition guarantees.
                                int returnCode = p.ExitCode;
                                // Codes 0 and 1707 are logged as plain success. All three success
                                // branches fall through to the final pause and return 0, so
                                // callers see 0 even for 1641 or 3010.
                                if (returnCode == 0 || returnCode == 1707)
                                {
                                    FctWriteLog.WriteLog("     > Success");
                                    FctWriteLog.WriteLog(string.Format("     > End of process - Exit Code : {0}", returnCode));
                                }
                                else if (returnCode == 1641)
                                {
                                    FctWriteLog.WriteLog("     > Success : The installer has initiated a restart");
                                    FctWriteLog.WriteLog(string.Format("     > End of process - Exit Code : {0}", returnCode));
                                }
                                else if (returnCode == 3010)
                                {
                                    FctWriteLog.WriteLog("     > Success: Restart required to complete the installation.");
                                    FctWriteLog.WriteLog(string.Format("     > End of process - Exit Code : {0}", returnCode));
                                }
                                else
                                {
                                    // Any other code is reported with error 733, explained below
                                    // when it is one of the listed values, and returned unchanged.
                                    // The caller therefore sees, for example, 1603 rather than -1.
                                    FctNewError.NewError(string.Format("Start-Execution : End of process - Error Code : {0}", returnCode), 733, "Reboot and try again", 3);

                                    // Codes missing from this switch, such as 1617 or any
                                    // non-installer value, get no explanation line, only the 733
                                    // error.
                                    switch (returnCode)
                                    {
                                        case 1601:
                                            FctWriteLog.WriteLog("Meaning Code : The Windows Installer service could not be accessed.", "Red", false);
                                            break;
                                        case 1602:
                                            FctWriteLog.WriteLog("Meaning Code : User canceled the installation.", "Red", false);
                                            break;
                                        case 1603:
                                            FctWriteLog.WriteLog("Meaning Code : Fatal error occurred during installation.", "Red", false);
                                            break;
                                        case 1604:
                                            FctWriteLog.WriteLog("Meaning Code : Installation suspended, incomplete.", "Red", false);
                                            break;
                                        case 1605:
                                            FctWriteLog.WriteLog("Meaning Code : This action is only valid for products currently installed.", "Red", false);
                                            break;
                                        case 1606:
                                            FctWriteLog.WriteLog("Meaning Code : Feature identifier is not registered.", "Red", false);
                                            break;
                                        case 1607:
                                            FctWriteLog.WriteLog("Meaning Code : Component identifier is not registered.", "Red", false);
                                            break;
                                        case 1608:
                                            FctWriteLog.WriteLog("Meaning Code : Unknown property.", "Red", false);
                                            break;
                                        case 1609:
                                            FctWriteLog.WriteLog("Meaning Code : Handle is in an invalid state.", "Red", false);
                                            break;
                                        case 1610:
                                            FctWriteLog.WriteLog("Meaning Code : The configuration data for this product is corrupt. Contact your support personnel.", "Red", false);
                                            break;
                                        case 1611:
                                            FctWriteLog.WriteLog("Meaning Code : Component qualifier not present.", "Red", false);
                                            break;
                                        case 1612:
                                            FctWriteLog.WriteLog("Meaning Code : The installation source for this product is not available.", "Red", false);
                                            break;
                                        case 1613:
                                            FctWriteLog.WriteLog("Meaning Code : This installation package cannot be installed by the Windows Installer service.", "Red", false);
                                            break;
                                        case 1614:
                                            FctWriteLog.WriteLog("Meaning Code : Product is uninstalled.", "Red", false);
                                            break;
                                        case 1615:
                                            FctWriteLog.WriteLog("Meaning Code : SQL query syntax invalid or unsupported.", "Red", false);
                                            break;
                                        case 1616:
                                            FctWriteLog.WriteLog("Meaning Code : Record field does not exist.", "Red", false);
                                            break;
                                        case 1618:
                                            FctWriteLog.WriteLog("Meaning Code : Another installation is already in progress.", "Red", false);
                                            break;
                                        case 1619:
                                            FctWriteLog.WriteLog("Meaning Code : This installation package could not be opened.", "Red", false);
                                            break;
                                        case 1620:
                                            FctWriteLog.WriteLog("Meaning Code : This installation package could not be opened. Contact the application vendor to verify this is a valid Windows Installer package.", "Red", false);
                                            break;
                                        case 1621:
                                            FctWriteLog.WriteLog("Meaning Code : There was an error starting the Windows Installer service user interface.", "Red", false);
                                            break;
                                        case 1622:
                                            FctWriteLog.WriteLog("Meaning Code : Error opening installation log file.", "Red", false);
                                            break;
                                        case 1623:
                                            FctWriteLog.WriteLog("Meaning Code : This language of this installation package is not supported by your system.", "Red", false);
                                            break;
                                        case 1624:
                                            FctWriteLog.WriteLog("Meaning Code : Error applying transforms.", "Red", false);
                                            break;
                                        case 1625:
                                            FctWriteLog.WriteLog("Meaning Code : This installation is forbidden by system policy. Contact your system administrator.", "Red", false);
                                            break;
                                        case 1626:
                                            FctWriteLog.WriteLog("Meaning Code : Function could not be executed.", "Red", false);
                                            break;
                                        case 1627:
                                            FctWriteLog.WriteLog("Meaning Code : Function failed during execution.", "Red", false);
                                            break;
                                        case 1628:
                                            FctWriteLog.WriteLog("Meaning Code : Invalid or unknown table specified.", "Red", false);
                                            break;
                                        case 1629:
                                            FctWriteLog.WriteLog("Meaning Code : Data supplied is of wrong type.", "Red", false);
                                            break;
                                        case 1630:
                                            FctWriteLog.WriteLog("Meaning Code : Data of this type is not supported.", "Red", false);
                                            break;
                                        case 1631:
                                            FctWriteLog.WriteLog("Meaning Code : The Windows Installer service failed to start.", "Red", false);
                                            break;
                                        case 1632:
                                            FctWriteLog.WriteLog("Meaning Code : The Temp folder is either full or inaccessible.", "Red", false);
                                            break;
                                        case 1633:
                                            FctWriteLog.WriteLog("Meaning Code : This installation package is not supported on this platform.", "Red", false);
                                            break;
                                        case 1634:
                                            FctWriteLog.WriteLog("Meaning Code : Component not used on this machine.", "Red", false);
                                            break;
                                        case 1635:
                                            FctWriteLog.WriteLog("Meaning Code : This patch package could not be opened.", "Red", false);
                                            break;
                                        case 1636:
                                            FctWriteLog.WriteLog("Meaning Code : This patch package could not be opened. Contact the application vendor to verify this is a valid Windows Installer patch package.", "Red", false);
                                            break;
                                        case 1637:
                                            FctWriteLog.WriteLog("Meaning Code : This patch package cannot be processed by the Windows Installer service.", "Red", false);
                                            break;
                                        case 1638:
                                            FctWriteLog.WriteLog("Meaning Code : Another version of this product is already installed.", "Red", false);
                                            break;
                                        case 1639:
                                            FctWriteLog.WriteLog("Meaning Code : Invalid command line argument.", "Red", false);
                                            break;
                                        case 1640:
                                            FctWriteLog.WriteLog("Meaning Code : Installation from a Terminal Server client session is not permitted for the current user.", "Red", false);
                                            break;
                                        case 1642:
                                            FctWriteLog.WriteLog("Meaning Code : The installer cannot install the upgrade patch because the program being upgraded may be missing or the upgrade patch updates a different version of the program.", "Red", false);
                                            break;
                                    }

                                    // An undated blank line closes the red explanation block
                                    // before returning.
                                    FctWriteLog.WriteLog(" ", "Red", false);
                                    return returnCode;
                                }
                            }
                            else
                            {
                                // In this mode the loop never reads an exit code; the result is 0
                                // on detection or -1 on timeout.
                                FctWriteLog.WriteLog("     Detect : Enabled");
                                while (true)
                                {
                                    // Main Detection loop
                                    Thread.Sleep(1000);

                                    // check the elapsed time against the timeout
                                    double Tempo = (DateTime.Now - dtStart).TotalMinutes;
                                    if (Tempo >= Timeout)
                                    {
                                        // The timeout kill uses the file name without extension:
                                        // "setup" for C:\pkg\setup.exe, or "MsiExec" for packages.
                                        // Other processes with that name can be stopped too.
                                        FctExitProcess.ExitProcess(Path.GetFileNameWithoutExtension(FileName));
                                        FctNewError.NewError(string.Format("Start-Execution : Timeout exceeded ( {0} minutes ) - Stop process ( {1} )", Timeout, Path.GetFileNameWithoutExtension(FileName)), 734, "Reboot and try again", 2);
                                        return -1;
                                    }

                                    // Detecting if the file to detect exists
                                    bool fileExist = System.IO.File.Exists(Detect);
                                    bool breakCondition = false;

                                    // For any ACTION other than INSTALL or UNINSTALL,
                                    // breakCondition stays false, so only the timeout can end the
                                    // loop.
                                    if (fileExist && GlobaleVariables.ACTION == "INSTALL")
                                    {
                                        breakCondition = true;
                                    }
                                    else if (!fileExist && GlobaleVariables.ACTION == "UNINSTALL")
                                    {
                                        breakCondition = true;
                                    }

                                    // Stop the process once the detection condition is met
                                    if (breakCondition)
                                    {
                                        FctWriteLog.WriteLog("     > Detection : " + Detect);
                                        FctWriteLog.WriteLog(string.Format("     > Waiting {0} seconds before kill process", Wait));

                                        // This sleep is not counted against Timeout. With Wait 30,
                                        // the call can run up to 30 s beyond the limit before the
                                        // kill.
                                        Thread.Sleep(Wait * 1000);

                                        FctExitProcess.ExitProcess(Path.GetFileNameWithoutExtension(FileName));

                                        // A successful detection returns 0 at once, skipping the
                                        // 5-second pause used on the other success paths.
                                        return 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            FctWriteLog.WriteLog("     NoWait : Enabled");
                        }

                        FctWriteLog.WriteLog(" ");
                        // This 5-second pause runs before returning 0, both on the NoWait path and
                        // after an exit code accepted as success.
                        Thread.Sleep(5000);
                        return 0;
                    }
                }
                else if (Context == "LOGGEDUSER")
                {
                    // LOGGEDUSER launches the program through native calls with the token of a
                    // logged-on session's user, so it appears on that user's desktop.
                    FctWriteLog.WriteLog("     # Context              : " + Context);
                    ProcessHandler.STARTUPINFO si = new ProcessHandler.STARTUPINFO();
                    ProcessHandler.PROCESS_INFORMATION pi = new ProcessHandler.PROCESS_INFORMATION();
                    ProcessHandler.SECURITY_ATTRIBUTES sa = new ProcessHandler.SECURITY_ATTRIBUTES();

                    // userToken, like the handles in pi, starts as zero, so the finally block
                    // closes only what was actually obtained.
                    IntPtr userToken = IntPtr.Zero;

                    try
                    {
                        // Index 0 takes the first session returned. If no session is returned, the
                        // exception is not a Win32Exception, so it reaches the outer catch (error
                        // 720) after the finally block runs.
                        uint sessionId = FctGetActiveSessions.GetActiveSessions()[0].SessionID;
                        ProcessHandler.WTSQueryUserToken(sessionId, out userToken);

                        // cb must hold the structure's size for the native call to read it.
                        // winsta0\default names the interactive window station and desktop, so the
                        // program's windows are visible to the user.
                        si.cb = Marshal.SizeOf(si);
                        si.lpDesktop = @"winsta0\default";

                        // The command line repeats FileName in quotes, doubling any embedded
                        // quotes, followed by Arg. Example: "MsiExec.exe" /i "C:\pkg\app.msi"
                        // PROP=1 ...
                        bool success = ProcessHandler.CreateProcessAsUser(
                                    userToken,
                                    FileName,
                                    string.Format("\"{0}\" {1}", FileName.Replace("\"", "\"\""), Arg),
                                    ref sa,
                                    ref sa,
                                    false,
                                    0,
                                    IntPtr.Zero,
                                    ExecutionDirectory,
                                    ref si,
                                    ref pi
                        );

                        if (!success)
                        {
                            FctNewError.NewError("Start-Execution : Fail to start exe as user.", 735, "Reboot and try again", 2);
                            return -1;
                        }

                        if (!NoWait)
                        {
                            FctWriteLog.WriteLog("     Wait until the end of process");
                            // Timeout is converted from minutes to milliseconds, so 120 becomes 7
                            // 200 000.
                            ProcessHandler.WaitForSingleObject(pi.hProcess, (uint)(Timeout * 60 * 1000));

                            uint exitCode;
                            // The exit code is returned without the success or error
                            // classification of the CURRENTUSER path, so 3010 comes back as 3010
                            // rather than 0.
                            if (ProcessHandler.GetExitCodeProcess(pi.hProcess, out exitCode))
                            {
                                return (int)exitCode;
                            }
                            else
                            {
                                FctNewError.NewError("Start-Execution : No exit Code.", 736, "Reboot and try again", 2);
                                return -1;

                            }
                        }
                        else
                        {
                            FctWriteLog.WriteLog("     NoWait : Enabled");
                            return 0;
                        }

                    }
                    catch (Win32Exception ex)
                    {
                        FctNewError.NewError(string.Format("Start-Execution: Fail to start exe as user >> Error : {0}", ex), 737, "Reboot and try again", 2);
                        return -1;
                    }
                    finally
                    {
                        // finally runs on every return above and closes the process handle, the
                        // thread handle and the token once each.
                        if (pi.hProcess != IntPtr.Zero) ProcessHandler.CloseHandle(pi.hProcess);
                        if (pi.hThread != IntPtr.Zero) ProcessHandler.CloseHandle(pi.hThread);
                        if (userToken != IntPtr.Zero) ProcessHandler.CloseHandle(userToken);
                    }
                }

                // Reached only when Context matched neither branch, because both branches return
                // on every path.
                FctNewError.NewError("Start-Execution : Context argument is not valid : '" + Context + "'", 738, "Reboot and try again", 2);
                return -1;
            }
            catch (Exception e)
            {
                // Catches whatever escaped the inner handling, including an empty session list or
                // a failed Process.Start, and returns -1.
                FctNewError.NewError(string.Format("Start-Execution : Fail to corretly execute the process >> Globale Error : {0}", e), 720, "Reboot and try again", 2);
                return -1;
            }
        }
    }
}
