/*
 * Makes sure a desktop shortcut exists for a target executable, either by keeping one already on
 * the desktop or by copying a matching one from the Start menu. Fonctions.FindShortcutToTarget
 * looks in each folder for a shortcut to TargetPath. Failures go through FctNewError.NewError,
 * whose severity and ACTION decide whether the process ends. The Set-DesktopShortcut cmdlet passes
 * its TargetPath straight through.
 */
using System;
using System.Management.Automation;
using System.IO;

namespace Module
{
    public static class FctSetDesktopShortcut
    {
        internal static void SetDesktopShortcut(string TargetPath)
        {
            FctWriteLog.WriteLog("   o Set-DesktopShortcut", "White", true);
            // A null ACTION means no session was started. The severity 1 error normally ends the
            // process here, but if NewError returns, the method goes on.
            if (GlobaleVariables.ACTION == null)
            {
                FctNewError.NewError("Set-DesktopShortcut : Please Start-WAPSession before use this fonction.", 781, "Reboot and try again", 1);
            }

            if (string.IsNullOrEmpty(TargetPath))
            {
                // Severity 2 ends the process only when ACTION is INSTALL. Otherwise the method
                // returns without touching any shortcut.
                FctNewError.NewError("Set-DesktopShortcut : TargetPath property value is null or empty.", 782, "Reboot and try again", 2);
            }
            else
            {
                try
                {
                    // Both folders are searched before deciding. An existing desktop shortcut
                    // wins, and nothing is copied.
                    string lnkFilePath_DESKTOP = Fonctions.FindShortcutToTarget(Fonctions.DESKTOP(), TargetPath);
                    string lnkFilePath_STARTMENU = Fonctions.FindShortcutToTarget(Fonctions.StartMenu(), TargetPath);

                    if (!string.IsNullOrEmpty(lnkFilePath_DESKTOP))
                    {
                        FctWriteLog.WriteLog("     Desktop Shortcut already deployed : '" + lnkFilePath_DESKTOP + "'", "White", true);
                        FctWriteLog.WriteLog("     TargetPath : '" + TargetPath + "'", "White", true);
                    }
                    else if (!string.IsNullOrEmpty(lnkFilePath_STARTMENU))
                    {
                        string lnkDisplayName = Path.GetFileName(lnkFilePath_STARTMENU);
                        // The copy keeps the Start menu file name. Overwrite is true, so a file
                        // with the same name already on the desktop is replaced.
                        string copyDestinationFilePath = Path.Combine(Fonctions.DESKTOP(), lnkDisplayName);
                        FctWriteLog.WriteLog("     Copy shortcut .lnk", "White", true);
                        FctWriteLog.WriteLog("     From       : '" + lnkFilePath_STARTMENU + "'", "White", true);
                        FctWriteLog.WriteLog("     To         : '" + copyDestinationFilePath + "'", "White", true);
                        FctWriteLog.WriteLog("     TargetPath : '" + TargetPath + "'", "White", true);

                        File.Copy(lnkFilePath_STARTMENU, copyDestinationFilePath, true);
                    }
                    else if (string.IsNullOrEmpty(lnkFilePath_STARTMENU))
                    {
                        // Reached when neither folder holds a matching shortcut. This is only
                        // logged and is not treated as an error.
                        FctWriteLog.WriteLog("     There is no Desktop Shortcut .lnk available for TargetPath : '" + TargetPath + "'", "White", true);
                    }
                }
                catch (Exception e)
                {
                    // Search or copy failures are reported with severity 2, so they end the
                    // process only during INSTALL.
                    FctNewError.NewError("Set-DesktopShortcut : Fail to manage Desktop Shortcut >> Globale Error : " + e, 780, "Reboot and try again", 2);
                }

            }
        }
        //Function Cmdlet
        [Cmdlet(VerbsCommon.Set, "DesktopShortcut")]
        public class SetDesktopShortcutCmd : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "Target .exe path")]
            public string TargetPath { get; set; }

            protected override void ProcessRecord()
            {
                SetDesktopShortcut(TargetPath);
            }
        }
    }
}
