/*
 * Before an install or uninstall, checks whether any of the named processes are running for the
 * user. It gets them closed either by ending hidden ones or by asking the user through a localized
 * dialog. Each loop pass queries FctGetUserProcess.GetUserProcess and splits the results into
 * visible and not-visible lists, handling visible ones first. Visible processes lead to a prompt,
 * built as XML for FctShowMessageUI.ShowMessageUI, after which the loop checks again; from the
 * fourth pass on, still-visible processes end the run. Failures go to FctNewError.NewError, whose
 * severity and GlobaleVariables.ACTION decide whether the process exits.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;

namespace Module
{
    public static class FctShowCloseAppMessage
    {
        internal static void ShowCloseAppMessage(string[] ProcessList, bool ShowIf = false)
        {
            FctWriteLog.WriteLog("   o Show-CloseAppMessage", "White", true);
            // Without a started session ACTION is null. The severity 1 error normally ends the
            // process, but if NewError returns, the method carries on.
            if (GlobaleVariables.ACTION == null)
            {
                FctNewError.NewError("Show-CloseAppMessage : Please Start-WAPSession before use this fonction.", 861, "Reboot and try again", 1);
            }

            if (ProcessList == null || ProcessList.Length == 0)
            {
                FctNewError.NewError("Show-CloseAppMessage : ProcessList property is null or empty.", 862, "Reboot and try again", 2);
            }
            else
            {
                // Empty entries are dropped and a trailing .exe is removed in any letter case, so
                // "App.EXE" becomes "App". GetUserProcess receives the names in this form.
                ProcessList = ProcessList.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p.Substring(0, p.Length - 4) : p).ToArray();

                try
                {
                    // Quoted, space-separated names used only in the attempt log line, e.g. "a"
                    // "b".
                    string ProcessListJoin = string.Join(" ", ProcessList.Select(p => "\"" + p + "\""));
                    int attempt = 0;
                    // Stays true while visible processes remain. The not-visible branch and the
                    // nothing-running branch clear it, which ends the loop.
                    bool still_running = true;

                    do
                    {
                        attempt++;
                        FctWriteLog.WriteLog($"     >>>> App ({ProcessListJoin}) [Attempt {attempt}]", "White", true);

                        // Results whose ProcessStatus is neither of the two values checked below
                        // are ignored.
                        List<ArrayProcessReader> ArrayProcessReaders = FctGetUserProcess.GetUserProcess(ProcessList);
                        List<string> ListAllProcessVisible = new List<string>();
                        List<string> ListAllProcessNotVisible = new List<string>();

                        foreach (ArrayProcessReader result in ArrayProcessReaders)
                        {
                            if (result.ProcessStatus == "RunningAndVisible")
                            {
                                ListAllProcessVisible.Add(result.ProcessName);
                            }
                            else if (result.ProcessStatus == "RunningButNotVisible")
                            {
                                ListAllProcessNotVisible.Add(result.ProcessName);
                            }
                        }

                        // Only visible process names go into the dialog text, one per line.
                        string processList = string.Join("\n", ListAllProcessVisible.ToArray());

                        if (ListAllProcessVisible.Count > 0)
                        {
                            // attempt is incremented before this check, so the user is prompted at
                            // most three times. On the fourth pass with visible processes, the run
                            // ends with code 863 after a 30 minute wait. The return covers the
                            // case where NewError comes back instead of exiting.
                            if (attempt > 3)
                            {
                                foreach (string process in ListAllProcessVisible)
                                {
                                    FctWriteLog.WriteLog($"     >> {process} is running", "White", true);
                                }
                                FctNewError.NewError($"Show-CloseAppMessage : User is not ready (Attempt : {attempt}x = limit max attempt).", 863, "Reboot and try again", 1, 30);
                                return;
                            }
                            else if (!ShowIf)
                            {
                                // Without ShowIf, any visible process is a critical error (864)
                                // and no dialog is shown. If NewError returns, the loop runs again
                                // and ends through the attempt limit.
                                foreach (string process in ListAllProcessVisible)
                                {
                                    FctWriteLog.WriteLog($"     >> {process} is running", "White", true);
                                }
                                FctNewError.NewError("Show-CloseAppMessage : ShowIf = false AND At least one process is Running.", 864, "Reboot and try again", 1, 30);
                            }
                            else
                            {
                                FctWriteLog.WriteLog("     ShowIf = true", "White", true);
                                try
                                {
                                    // The software name is read from the Name property of
                                    // Software.Infos. A missing property or a non-string value
                                    // throws and ends up in the catch below with code 867.
                                    string SoftwareInfoName = (string)Software.Infos.Properties["Name"].Value;

                                    string XMLMessageUI;

                                    // INSTALL gets update wording, and any other action gets
                                    // uninstall wording. Both texts carry the same five language
                                    // ids, including default, and the same button layout, so the
                                    // answer numbers checked below mean the same thing in both.
                                    if (GlobaleVariables.ACTION == "INSTALL")
                                    {
                                        // &#xA; is the XML entity for a line feed, so a blank line
                                        // separates the message text from the process list.
                                        XMLMessageUI = @"
<root>
    <TimeOut>20</TimeOut>
    <Languages>
      <Language id=""fr"">
        <WindowsTitle>Mise à jour logiciel : " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Une nouvelle mise à jour est prête à être installée</SubTitle>
        <Message>Pour procéder à l'installation, nous vous demandons de fermer les logiciels suivants :&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Lancer l'installation</Button2>
        <Button3>Reporter</Button3>
      </Language>
      <Language id=""es"">
        <WindowsTitle>Actualización de Software: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Una nueva actualización está lista para ser instalada</SubTitle>
        <Message>Para proceder con la instalación, se requiere cerrar las siguientes aplicaciones de software :&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Iniciar instalación</Button2>
        <Button3>Posponer</Button3>
      </Language>
      <Language id=""pt"">
        <WindowsTitle>Atualização de Software: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Uma nova atualização está pronta para ser instalada</SubTitle>
        <Message>Para continuar com a instalação, é necessário fechar os seguintes aplicativos de software:&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Iniciar Instalação</Button2>
        <Button3>Adiantar</Button3>
      </Language>
      <Language id=""de"">
        <WindowsTitle>Software-Update: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Ein neues Update ist zur Installation bereit</SubTitle>
        <Message>Um mit der Installation fortzufahren, müssen Sie die folgenden Softwareanwendungen schließen:&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Installation starten</Button2>
        <Button3>Verschieben</Button3>
      </Language>
      <Language id=""default"">
        <WindowsTitle>Software Update : " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>A new update is ready to be installed</SubTitle>
        <Message>To proceed with the installation, you are required to close the following software applications :&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Start Installation</Button2>
        <Button3>Postpone</Button3>
      </Language>
    </Languages>
</root>
";
                                    }
                                    else
                                    {
                                        XMLMessageUI = @"
<root>
    <TimeOut>20</TimeOut>
    <Languages>
      <Language id=""fr"">
        <WindowsTitle>Désinstallation du logiciel : " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Le logiciel va être désinstallé de votre ordinateur</SubTitle>
        <Message>Pour procéder à la désinstallation, veuillez fermer les logiciels suivants :&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Lancer la désinstallation</Button2>
        <Button3>Annuler</Button3>
      </Language>
      <Language id=""es"">
        <WindowsTitle>Desinstalación del software: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>El software será eliminado de su equipo</SubTitle>
        <Message>Para proceder con la desinstalación, cierre las siguientes aplicaciones :&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Iniciar desinstalación</Button2>
        <Button3>Cancelar</Button3>
      </Language>
      <Language id=""pt"">
        <WindowsTitle>Desinstalação de Software: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>O software será removido do seu computador</SubTitle>
        <Message>Para continuar com a desinstalação, feche os seguintes aplicativos:&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Iniciar desinstalação</Button2>
        <Button3>Cancelar</Button3>
      </Language>
      <Language id=""de"">
        <WindowsTitle>Software-Deinstallation: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>Die Software wird von Ihrem Computer entfernt</SubTitle>
        <Message>Um mit der Deinstallation fortzufahren, schließen Sie bitte folgende Programme:&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Deinstallation starten</Button2>
        <Button3>Abbrechen</Button3>
      </Language>
      <Language id=""default"">
        <WindowsTitle>Software Uninstallation: " + SoftwareInfoName + @"</WindowsTitle>
        <Title>" + SoftwareInfoName + @"</Title>
        <SubTitle>The software will be removed from your computer</SubTitle>
        <Message>To proceed with the uninstallation, please close the following applications:&#xA;&#xA;" + processList + @"</Message>
        <Button1></Button1>
        <Button2>Start Uninstallation</Button2>
        <Button3>Cancel</Button3>
      </Language>
    </Languages>
</root>
";
                                    }

                                    // The logo is taken as logo.png in the folder returned by
                                    // Fonctions.Path(). Answers are read as: 0 window closed, 2
                                    // second button, 3 third button, 4 timeout; any other value is
                                    // treated as a dialog error.
                                    int UserAnswer = FctShowMessageUI.ShowMessageUI(XMLMessageUI, Fonctions.Path() + "\\logo.png");
                                    // Answers 0, 2 and 4 leave still_running true, so the loop
                                    // checks the processes again and prompts once more if they are
                                    // still visible.
                                    if (UserAnswer == 0)
                                    {
                                        FctWriteLog.WriteLog($"     >> User Answer : Close Window", "White", true);
                                    }
                                    else if (UserAnswer == 2)
                                    {
                                        FctWriteLog.WriteLog($"     >> User Answer : Button (Start Installation)", "White", true);
                                    }
                                    else if (UserAnswer == 3)
                                    {
                                        FctWriteLog.WriteLog($"     >> User Answer : Button (Postpone)", "White", true);
                                        // The third button (Postpone, or Cancel for uninstall)
                                        // ends the run with code 865 after a 30 minute wait.
                                        FctNewError.NewError($"Show-CloseAppMessage : User is not ready. User Answer = Postpone (Attempt : {attempt}x).", 865, "Reboot and try again", 1, 30);
                                    }
                                    else if (UserAnswer == 4)
                                    {
                                        FctWriteLog.WriteLog($"     >> User Answer : TimeOut", "White", true);
                                    }
                                    else
                                    {
                                        FctNewError.NewError($"Show-CloseAppMessage : MessageUI Error.", 866, "Reboot and try again", 1, 30);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The running processes are logged again so the log shows what
                                    // was blocking when the dialog could not be built or shown.
                                    foreach (string process in ListAllProcessVisible)
                                    {
                                        FctWriteLog.WriteLog($"     >> {process} is running", "White", true);
                                    }
                                    FctNewError.NewError("Show-CloseAppMessage : MessageUI Error >> Error : " + e, 867, "Reboot and try again", 1, 30);
                                }
                            }
                        }
                        else if (ListAllProcessNotVisible.Count > 0)
                        {
                            // Reached only when no visible process remains. Hidden ones are ended
                            // without asking, and the loop stops right after without checking them
                            // again.
                            FctWriteLog.WriteLog("     Close all not visible process", "White", true);
                            foreach (string process in ListAllProcessNotVisible)
                            {
                                FctWriteLog.WriteLog($"     Closing : {process} ", "White", true);
                                FctExitProcess.ExitProcess(process, 0);
                            }
                            still_running = false;
                        }
                        else
                        {
                            FctWriteLog.WriteLog("     > No Process to stop", "White", true);
                            still_running = false;
                        }

                    } while (still_running);
                }
                catch (Exception e)
                {
                    // Severity 3 never exits, so an unexpected failure here is only logged and the
                    // caller continues.
                    FctNewError.NewError("Show-CloseAppMessage : Fail to Show CloseAppMessage : Globale Error >> " + e, 860, "Reboot and try again", 3);
                }

            }
        }

        //Function Cmdlet
        [Cmdlet(VerbsCommon.Show, "CloseAppMessage")]
        public class ShowCloseAppMessageCmd : Cmdlet
        {
            /// <summary>
            /// Names may be given with or without .exe, since the method strips it.
            /// </summary>
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "Software list to close before updating")]
            public string[] ProcessList { get; set; }

            /// <summary>
            /// Defaults to false, which turns any visible process into a critical error instead of
            /// a prompt.
            /// </summary>
            [Parameter(Position = 1, Mandatory = false, HelpMessage = "Show message or not")]
            public bool ShowIf { get; set; }

            /// <summary>
            /// Runs once per pipeline record, so each record repeats the whole check.
            /// </summary>
            protected override void ProcessRecord()
            {
                ShowCloseAppMessage(ProcessList, ShowIf);
            }
        }
    }
}
