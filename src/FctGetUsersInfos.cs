using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WAP;

namespace Module
{
	/// <summary>
	/// One profile: the SID as it appears in the ProfileList key name, the profile folder, and the
	/// resolved account name.
	/// </summary>
	public class ArrayUserInfos
	{
		public string SID;
		public string ProfilePath;
		public string Login;
	}

	public static class FctGetUsersInfos
	{
		/// <summary>
		/// Get user informations.
		/// </summary>
		/// <returns>All users informations.</returns>

		internal static List<ArrayUserInfos> GetUserInfos(bool log=false)
		{
			if (log)
			{
				FctWriteLog.WriteLog("   o Get-UserInfos", "White", true);
			}

			if (GlobaleVariables.ACTION == null)
			{
				FctNewError.NewError ("Get-UserInfos : Please Start-WAPSession before use this fonction.", 601, "Reboot and try again", 1);
			}

			List<ArrayUserInfos> UserInfos = new List<ArrayUserInfos>();

			try
			{		
				// Matches account SIDs made of S-1-5-21 followed by four numeric parts, anchored
				// only at the end. Built-in profiles such as S-1-5-18 do not match, and neither do
				// key names with a suffix such as .bak.
				Regex SIDPattern = new Regex("S-1-5-21-\\d+-\\d+\\-\\d+\\-\\d+$", RegexOptions.IgnoreCase);

				using (RegistryKey profileListKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", false))
				{
                    // When ProfileList is absent the method returns at once with an empty list, so
                    // the Default entry below is not added in that case.
                    if (profileListKey == null)
                    {
                        if (log)
                        {
                            FctWriteLog.WriteLog("     ProfileList registry key not found.", "White", true);
                        }

                        return UserInfos;
                    }
					foreach (string SID in profileListKey.GetSubKeyNames())
					{
						if (SIDPattern.IsMatch(SID))
						{
							using (RegistryKey userKey = profileListKey.OpenSubKey(SID))
							{
                                if (userKey == null)
                                {
                                    if (log)
                                    {
                                        FctWriteLog.WriteLog("     Subkey '" + SID + "' is null : continue", "White", true);
                                    }

                                    continue;
                                }

                                string Login;
                                try
                                {
                                    // The SID is translated through the account database. A SID
                                    // that no longer maps to an account, for example one left by a
                                    // deleted user, is skipped. Other translation failures go to
                                    // the outer catch.
                                    SecurityIdentifier sidObj = new SecurityIdentifier(SID);
                                    NTAccount account = (NTAccount)sidObj.Translate(typeof(NTAccount));
                                    Login = account.Value;
                                }
                                catch (IdentityNotMappedException)
                                {
                                    Login = "Unknown";

                                    if (log)
                                    {
                                        FctWriteLog.WriteLog("     SID '" + SID + "' cannot be traduct to account name : continue", "White", true);
                                    }

                                    continue;
                                }

                                // GetValue returns an expandable string value with its environment
                                // references already expanded, so the path can be used directly
                                // with File.Exists.
                                string profilePath = userKey.GetValue("ProfileImagePath") as string;

								if (profilePath == null)
								{
									if (log)
									{
                                        FctWriteLog.WriteLog("     Value 'ProfileImagePath' is null : continue", "White", true);
                                    }

                                    continue;
								}

                                // Only profiles whose folder holds an NTUSER.DAT hive are listed.
                                // A registered profile whose folder is missing or was never
                                // populated is skipped.
                                if (!File.Exists(profilePath + @"\NTUSER.DAT"))
                                {
                                    if (log)
                                    {
                                        FctWriteLog.WriteLog("     NTUSER.DAT is not found : continue", "White", true);
                                    }

                                    continue;
                                }

                                ArrayUserInfos userInfo = new ArrayUserInfos 
                                {
                                    SID = SID,
                                    ProfilePath = profilePath,
                                    Login = Login
                                };

                                UserInfos.Add(userInfo);

                                if (log)
                                {
                                    FctWriteLog.WriteLog("     '" + userInfo.SID + @"' - '" + userInfo.ProfilePath + @"' - '" + userInfo.Login + "'", "White", true);
                                }
                            }
						}
					}
				}

                // The default profile is appended last, with the literal SID DEFAULT and a fixed
                // path that is not checked. A call that completes normally therefore returns at
                // least this entry.
                ArrayUserInfos defaultUserInfo = new ArrayUserInfos
                {
                    SID = "DEFAULT",
                    ProfilePath = @"C:\Users\Default",
                    Login = "Default"
                };
				
                UserInfos.Add(defaultUserInfo);

                if (log)
                {
                    FctWriteLog.WriteLog("     '" + defaultUserInfo.SID + @"' - '" + defaultUserInfo.ProfilePath + @"' - '" + defaultUserInfo.Login + "'", "White", true);
                }

                return UserInfos;
			}
			catch (Exception ex)
			{
				// Any failure that reaches this catch ends the scan early. The profiles gathered
				// so far are returned without the Default entry.
				FctNewError.NewError(string.Format("Get-UserInfos : Fail to Get UserInfos >> Globale Error : {0}", ex), 600, "Reboot and try again", 2);
				return UserInfos;
			}
		}

		/// <summary>
		/// Cmdlet GetUserInfos : Get user informations.
		/// </summary>
		/// <returns>All users informations.</returns>

		[Cmdlet(VerbsCommon.Get, "UserInfos")]
		public class GetUserInfosCmd : Cmdlet
		{
			protected override void ProcessRecord()
			{
				// The cmdlet turns on per-profile logging and writes the whole list as one
				// pipeline object.
				WriteObject(GetUserInfos(log:true));
			}
		}
	}
}
