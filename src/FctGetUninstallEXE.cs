/*
 * Searches the machine-wide uninstall registry entries for programs that are removed by a
 * standalone executable rather than by Windows Installer, and exposes that search as the
 * Get-UninstallEXE cmdlet. GetUninstallEXE walks the native and the Wow6432Node Uninstall keys
 * under HKLM and filters each entry with case-insensitive regular expressions on DisplayName,
 * Publisher and DisplayVersion. It drops msiexec-based entries and splits each remaining
 * UninstallString into an executable path and its arguments. The cmdlet only forwards its three
 * parameters and writes the resulting list.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WAP;

namespace Module
{
    public static class FctGetUninstallEXE
    {
        /// <summary>
        /// Get an uninstall EXE information.
        /// </summary>
        /// <param name="patternDisplayName">Display Name to find.</param>
        /// <param name="patternPublisher">Publisher to find.</param>
        /// <param name="patternDisplayVersion">Display Version to find.</param>
        /// <returns>A list which contains search results.</returns>
        internal static List<ArrayEXE> GetUninstallEXE(string PatternDisplayName, string PatternPublisher, string PatternDisplayVersion)
		{
			FctWriteLog.WriteLog("   o Get-UninstallEXE", "White", true);
			
			if (GlobaleVariables.ACTION == null)
			{
				FctNewError.NewError ("Get-UninstallEXE : Please Start-WAPSession before use this fonction.", 681, "Reboot and try again", 1);
			}

			List<ArrayEXE> ArrayEXEs = new List<ArrayEXE>();
			
			// PatternDisplayName is the only required filter. The cmdlet declares it optional, so
			// an omitted parameter arrives as null and the call ends here with an empty list.
			if (string.IsNullOrEmpty(PatternDisplayName))
			{
				FctNewError.NewError ("Get-UninstallEXE : PatternDisplayName property value cannot be empty.", 682, "Reboot and try again", 1);
				return ArrayEXEs;
			}

			try
			{
				FctWriteLog.WriteLog ("     # Pattern DisplayName    : '" + PatternDisplayName + "'", "White", true);
				FctWriteLog.WriteLog ("     # Pattern Publisher      : '" + PatternPublisher + "'", "White", true);
				FctWriteLog.WriteLog ("     # Pattern DisplayVersion : '" + PatternDisplayVersion + "'", "White", true);

				// Results from both views are appended to one list, with no duplicate removal
				// between them.
				string[] uninstallKeys = new string[]
				{
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
					@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
				};

				foreach (string uninstallKeyPath in uninstallKeys)
				{
					using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey (uninstallKeyPath))
					{
						// A key that does not exist, for example Wow6432Node on a system without
						// it, is skipped instead of being treated as an error.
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

								// Location uses the HKLM: drive form that PowerShell understands,
								// e.g.
								// HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\App.
								string keyLocation = "HKLM:\\" + uninstallKeyPath + subKeyName;
								// A value of a non-string registry type, such as a DWORD, becomes
								// null through the as cast and is treated like an absent value.
								string displayName = subKey.GetValue ("DisplayName") as string;
								string publisher = subKey.GetValue ("Publisher") as string;
								string displayVersion = subKey.GetValue ("DisplayVersion") as string;
								string uninstallString = subKey.GetValue ("UninstallString") as string;
								string installLocation = subKey.GetValue ("InstallLocation") as string;

								if (string.IsNullOrEmpty (displayName) || string.IsNullOrEmpty (uninstallString))
								{
									continue;
								}

								// The pattern is a regular expression matched anywhere in the
								// name, ignoring case: 'chrome' matches 'Google Chrome', and
								// characters such as '.' or '+' keep their regex meaning. An
								// invalid pattern throws ArgumentException, which the outer catch
								// reports as error 680.
								if (!Regex.IsMatch (displayName, PatternDisplayName, RegexOptions.IgnoreCase))
								{
									continue;
								}

								// The Publisher and DisplayVersion filters apply only when a
								// pattern is given. Once a pattern is given, an entry with no
								// value for that field is excluded rather than let through.
								if (!string.IsNullOrEmpty(PatternPublisher))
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

								if (!string.IsNullOrEmpty(PatternDisplayVersion))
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

								// Windows Installer entries are left to GetUninstallMSI: any
								// occurrence of msiexec.exe, in any letter case, anywhere in the
								// command excludes the entry.
								if (uninstallString.IndexOf("msiexec.exe", StringComparison.OrdinalIgnoreCase) != -1)
								{
									continue;
								}

								string uninstallExe = null;
								string uninstallArg = null;
								uninstallString = uninstallString.Replace("\"", "");

								// The split happens at the first '.exe' found, case-insensitively.
								// The arguments are everything after it, trimmed, so they are
								// empty when the command has none. A command without '.exe'
								// produces no entry.
								int exeIndex = uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);

								if (exeIndex != -1)
								{
									uninstallExe = uninstallString.Substring(0, exeIndex + 4);
									uninstallArg = uninstallString.Substring(exeIndex + 4).Trim();
								}
								else
								{
									continue;
								}

								FctWriteLog.WriteLog("     > Location             : '" + keyLocation + "'", "White", true);
								FctWriteLog.WriteLog("     > DisplayName          : '" + displayName + "'", "White", true);
								FctWriteLog.WriteLog("     > Publisher            : '" + publisher + "'", "White", true);
								FctWriteLog.WriteLog("     > DisplayVersion       : '" + displayVersion + "'", "White", true);
								FctWriteLog.WriteLog("     > UninstallExe         : '" + uninstallExe + "'", "White", true);
                                FctWriteLog.WriteLog("     > UninstallArg         : '" + uninstallArg + "'", "White", true);
                                FctWriteLog.WriteLog("     > InstallLocation      : '" + installLocation + "'", "White", true);
								FctWriteLog.WriteLog ("", "White", true);

                                ArrayEXEs.Add(new ArrayEXE { Location = keyLocation, DisplayName = displayName, Publisher = publisher, DisplayVersion = displayVersion, UninstallExe = uninstallExe, UninstallArg = uninstallArg, InstallLocation = installLocation });
							}
						}
					}
				}

				if (ArrayEXEs.Count == 0)
				{
					FctWriteLog.WriteLog ("     No EXE found", "White", true);
				}

				return ArrayEXEs;
			}
			catch (Exception ex)
			{
				// Any exception during the scan, such as an invalid pattern or a registry read
				// that is refused, is reported as error 680. The entries gathered up to that point
				// are still returned.
				FctNewError.NewError (string.Format("Get-UninstallEXE : Fail to Get EXE list >> Globale Error. : {0}", ex), 680, "Reboot and try again", 1);
				return ArrayEXEs;
			}
		}

        /// <summary>
        /// Cmdlet GetUninstallEXE : Get an uninstall EXE information.
        /// </summary>
        /// <param name="patternDisplayName">Display Name to find.</param>
        /// <param name="patternPublisher">Publisher to find.</param>
        /// <param name="patternDisplayVersion">Display Version to find.</param>
		/// <returns>A list which contains search results.</returns>
		[Cmdlet(VerbsCommon.Get, "UninstallEXE")]
		public class GetUninstallEXECmd : Cmdlet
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
                // WriteObject is called without collection enumeration, so the whole list goes
                // down the pipeline as a single object.
                WriteObject(GetUninstallEXE(PatternDisplayName, PatternPublisher, PatternDisplayVersion));
			}
		}
    }
}
