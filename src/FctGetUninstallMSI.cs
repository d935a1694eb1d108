/*
 * Searches the machine-wide uninstall registry entries for Windows Installer products and returns
 * each one with its product code; the Get-UninstallMSI cmdlet exposes this search. GetUninstallMSI
 * scans the native and Wow6432Node Uninstall keys and applies the same case-insensitive regex
 * filters on DisplayName, Publisher and DisplayVersion as the EXE search. It keeps an entry only
 * if a braced GUID can be taken from its key name or from an msiexec uninstall command. ArrayMSI
 * carries one match, and the cmdlet forwards its parameters and writes the list.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WAP;

namespace Module
{
    /// <summary>
    /// One matching uninstall entry. GUID holds the 38-character braced product code; the other
    /// fields are copied from registry values and are null when the value is absent or is not a
    /// string.
    /// </summary>
    public class ArrayMSI
    {
        public string Location;
        public string DisplayName;
        public string Publisher;
        public string DisplayVersion;
        public string GUID;
        public string InstallLocation;
    }

    public static class FctGetUninstallMSI
    {
        /// <summary>
        /// Get an uninstall MSI information.
        /// </summary>
        /// <param name="patternDisplayName">Display Name to find.</param>
        /// <param name="patternPublisher">Publisher to find.</param>
        /// <param name="patternDisplayVersion">Display Version to find.</param>
        /// <returns>A list which contains search results.</returns>
        internal static List<ArrayMSI> GetUninstallMSI(string PatternDisplayName, string PatternPublisher, string PatternDisplayVersion)
        {
            FctWriteLog.WriteLog("   o Get-UninstallMSI", "White", true);

            if (GlobaleVariables.ACTION == null)
            {
                FctNewError.NewError("Get-UninstallMSI : Please Start-WAPSession before use this fonction.", 661, "Reboot and try again", 1);
            }

            List<ArrayMSI> ArrayMSIs = new List<ArrayMSI>();

            // PatternDisplayName is the only required filter. An omitted cmdlet parameter arrives
            // as null and the call ends here with an empty list.
            if (string.IsNullOrEmpty(PatternDisplayName))
            {
                FctNewError.NewError ("Get-UninstallMSI : PatternDisplayName property value cannot be empty", 662, "Reboot and try again", 1);
                return ArrayMSIs;
			}

            try
            { 
                FctWriteLog.WriteLog("     # Pattern DisplayName    : '" + PatternDisplayName + "'", "White", true);
                FctWriteLog.WriteLog("     # Pattern Publisher      : '" + PatternPublisher + "'", "White", true);
                FctWriteLog.WriteLog("     # Pattern DisplayVersion : '" + PatternDisplayVersion + "'", "White", true);

				string[] uninstallKeys = new string[]
				{
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
					@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
				};

				foreach (string uninstallKeyPath in uninstallKeys)
				{
					using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey (uninstallKeyPath))
					{
						if (uninstallKey == null)
						{
							continue;
						}

						foreach (string subKeyName in uninstallKey.GetSubKeyNames ())
						{
							using (RegistryKey subKey = uninstallKey.OpenSubKey (subKeyName))
							{
								if (subKey == null)
								{
									continue;
								}

								// Location uses the HKLM: drive form, e.g.
								// HKLM:\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\
								// followed by the subkey name.
								string keyLocation = "HKLM:\\" + uninstallKeyPath + subKeyName;
								string displayName = subKey.GetValue ("DisplayName") as string;
								string publisher = subKey.GetValue ("Publisher") as string;
								string displayVersion = subKey.GetValue ("DisplayVersion") as string;
								string uninstallString = subKey.GetValue ("UninstallString") as string;
								string installLocation = subKey.GetValue ("InstallLocation") as string;

								// Unlike the EXE search, an entry without UninstallString is still
								// kept at this point, because the product code can come from the
								// key name alone.
								if (string.IsNullOrEmpty (displayName))
								{
									continue;
								}

								// Each pattern is a regular expression matched anywhere in the
								// value, ignoring case. An invalid pattern throws, and the outer
								// catch reports it as error 660.
								if (!Regex.IsMatch (displayName, PatternDisplayName, RegexOptions.IgnoreCase))
								{
									continue;
								}

								// These filters are optional. When a pattern is given, an entry
								// that lacks the matching value is excluded.
								if (!string.IsNullOrEmpty (PatternPublisher))
								{
									if (string.IsNullOrEmpty (publisher))
									{
										continue;
									}

									if (!Regex.IsMatch (publisher, PatternPublisher, RegexOptions.IgnoreCase))
									{
										continue;
									}
								}

								if (!string.IsNullOrEmpty (PatternDisplayVersion))
								{
									if (string.IsNullOrEmpty (displayVersion))
									{
										continue;
									}

									if (!Regex.IsMatch (displayVersion, PatternDisplayVersion, RegexOptions.IgnoreCase))
									{
										continue;
									}
								}

								string uninstallMSI = null;

								// A key name of exactly 38 characters wrapped in braces has the
								// shape of a registry GUID: 32 hex digits plus 4 hyphens make 36,
								// and the 2 braces make 38. It is taken as the product code
								// without checking its content or the uninstall command, so such a
								// key can also appear in the EXE search when its command is a
								// non-msiexec .exe.
								if (subKeyName.Length == 38 && subKeyName.StartsWith ("{") && subKeyName.EndsWith ("}"))
								{
									uninstallMSI = subKeyName;
                                }
                                else if(!string.IsNullOrEmpty(uninstallString) && Fonctions.Contient(uninstallString.ToUpper(), "MSIEXEC.EXE"))
                                {
                                    // Otherwise the code is read from the command line: 38
                                    // characters are taken from the first '{' and must end with
                                    // '}'. Example: in MsiExec.exe
                                    // /X{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE} the '{' is at index
                                    // 14, and the 38 characters from there end on the closing
                                    // brace.
                                    int guidStart = uninstallString.IndexOf ('{');

                                    if (guidStart >= 0)
                                    {
                                        // This bound check keeps Substring from throwing when the
                                        // '{' sits fewer than 38 characters from the end of the
                                        // string.
                                        if (guidStart + 38 <= uninstallString.Length)
                                        {
                                            string guid = uninstallString.Substring (guidStart, 38);

                                            if (guid.EndsWith ("}"))
                                            {
                                                uninstallMSI = guid;
                                            }
                                        }
                                    }

                                    // An msiexec command without a well-formed braced code
                                    // produces no entry.
                                    if (uninstallMSI == null)
                                    {
                                        continue;
                                    }
                                }
                                else
								{
									// An entry whose key name is not GUID-shaped and whose command
									// does not mention msiexec is not treated as a Windows
									// Installer product.
									continue;
								}

								FctWriteLog.WriteLog ("     > Location             : '" + keyLocation + "'", "White", true);
								FctWriteLog.WriteLog ("     > DisplayName          : '" + displayName + "'", "White", true);
								FctWriteLog.WriteLog ("     > Publisher            : '" + publisher + "'", "White", true);
								FctWriteLog.WriteLog ("     > DisplayVersion       : '" + displayVersion + "'", "White", true);
								FctWriteLog.WriteLog ("     > GUID                 : '" + uninstallMSI + "'", "White", true);
                                FctWriteLog.WriteLog ("     > InstallLocation      : '" + installLocation + "'", "White", true);
								FctWriteLog.WriteLog ("", "White", true);

                                ArrayMSIs.Add(new ArrayMSI { Location = keyLocation, DisplayName = displayName, Publisher = publisher, DisplayVersion = displayVersion, GUID = uninstallMSI, InstallLocation = installLocation });
                            }
						}
					}
				}

				if (ArrayMSIs.Count == 0)
				{
					FctWriteLog.WriteLog ("     No MSI found", "White", true);
				}

                return ArrayMSIs;
            }
            catch (Exception ex)
            {
                // Any exception, such as an invalid pattern or a registry read that is refused, is
                // reported as error 660. The list gathered so far is still returned.
                FctNewError.NewError(string.Format("Get-UninstallMSI : Fail to Get MSI list >> Globale Error : {0}", ex), 660, "Reboot and try again", 1);
                return ArrayMSIs;
            }
        }

        /// <summary>
        /// Cmdlet GetUninstallMSI : Get an uninstall MSI information.
        /// </summary>
        /// <param name="patternDisplayName">Display Name to find.</param>
        /// <param name="patternPublisher">Publisher to find.</param>
        /// <param name="patternDisplayVersion">Display Version to find.</param>
        [Cmdlet(VerbsCommon.Get, "UninstallMSI")]
        public class GetUninstallMSICmd : Cmdlet
        {
            /// <summary>
			/// PatternDisplayName : Display Name to find.
			/// </summary>
			[Parameter(Position = 0, Mandatory = false, HelpMessage = "Display Name to find")]
			public string PatternDisplayName { get; set; }

            /// <summary>
            /// PatternPublisher : Publisher to find.
            /// </summary>
            [Parameter(Position = 1, Mandatory = false, HelpMessage = "Publisher to find")]
            public string PatternPublisher { get; set; }

            /// <summary>
            /// PatternDisplayVersion : Display Version to find.
            /// </summary>
            [Parameter(Position = 2, Mandatory = false, HelpMessage = "Display Version to find")]
            public string PatternDisplayVersion { get; set; }

            protected override void ProcessRecord()
            {
                // The list is written as one pipeline object, not item by item.
                WriteObject(GetUninstallMSI(PatternDisplayName, PatternPublisher, PatternDisplayVersion));
            }
        }
    }
}
