/*
 * Provides the Start-WAPSession cmdlet, which checks the requested action and stores it, with the
 * software name and version, in shared global state used by later logging. Nothing is stored when
 * the action is rejected.
 */
using System.Management.Automation;
using Module;

namespace WAP
{
    public static class FctStartWAPSession
    {
        internal static void StartWAPSession(string Action)
        {
            // A null Action stays null through ?. and falls into the error branch. Case is
            // ignored, so 'install' is accepted and stored as INSTALL.
            string ACTION = Action?.ToUpper();
            if (ACTION != "INSTALL" && ACTION != "UNINSTALL")
            {
                FctNewError.NewError("Start-WAPSession : Action property value must be INSTALL or UNINSTALL : '" + Action + "'", 502, "Reboot and try again", 1);
                return;
            }

            GlobaleVariables.ACTION = ACTION;
            // Name 'App' and Version '2.1' give 'App_2.1', which also names the log file
            // App_2.1.log.
            GlobaleVariables.SoftwareInfos = Software.Infos.Properties["Name"].Value + "_" + Software.Infos.Properties["Version"].Value;

            FctWriteLog.WriteLog("   o Start-WAPSession", "White", true);
            FctWriteLog.WriteLog("     # Action               : " + GlobaleVariables.ACTION, "White", true);
            FctWriteLog.WriteLog("     # Software             : " + GlobaleVariables.SoftwareInfos, "White", true);
            FctWriteLog.WriteLog("     # WAP Module Version   : " + GlobaleVariables.ModuleVersion, "White", true);
        }

        //Function Cmdlet
        [Cmdlet(VerbsLifecycle.Start, "WAPSession")]
        public class StartWAPSessionCmd : Cmdlet
        {
            /// <summary>
            /// Because it is optional, leaving it out reaches the error branch and PowerShell does
            /// not prompt for it.
            /// </summary>
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "INSTALL or UNINSTALL")]
            public string Action { get; set; }

            protected override void ProcessRecord()
            {
                StartWAPSession(Action);
            }
        }
    }
}
