/*
 * Holds one shared PowerShell object describing a software. The static constructor creates it once
 * with every property present and empty: text as "", the disk and RAM figures as 0, and the
 * process and path lists as empty string arrays.
 */
using System;
using System.Management.Automation;

namespace Module
{
    public static class Software
    {
        /// <summary>
        /// The private setter fixes which object Infos refers to, but callers can still change its
        /// note property values.
        /// </summary>
        public static PSObject Infos { get; private set; }

        static Software()
        {
            Infos = new PSObject();
            Infos.Properties.Add(new PSNoteProperty("Name", ""));
            Infos.Properties.Add(new PSNoteProperty("Language", ""));
            Infos.Properties.Add(new PSNoteProperty("Release_Date", ""));
            Infos.Properties.Add(new PSNoteProperty("Version", ""));
            Infos.Properties.Add(new PSNoteProperty("Architecture", ""));
            Infos.Properties.Add(new PSNoteProperty("Package_Version", ""));
            Infos.Properties.Add(new PSNoteProperty("DiskSpace_Mo_Needed", 0));
            Infos.Properties.Add(new PSNoteProperty("RAM_Mo_Needed", 0));
            Infos.Properties.Add(new PSNoteProperty("Description", ""));
            Infos.Properties.Add(new PSNoteProperty("Publisher", ""));
            Infos.Properties.Add(new PSNoteProperty("Remarks", ""));
            // Empty arrays rather than null let callers enumerate these lists without a null
            // check.
            Infos.Properties.Add(new PSNoteProperty("VisibleProcessesToCloseByUser", Array.Empty<string>()));
            Infos.Properties.Add(new PSNoteProperty("BackgroundProcessesToKill", Array.Empty<string>()));
            Infos.Properties.Add(new PSNoteProperty("Path_32", Array.Empty<string>()));
            Infos.Properties.Add(new PSNoteProperty("Path_64", Array.Empty<string>()));
            Infos.Properties.Add(new PSNoteProperty("Path", Array.Empty<string>()));
            Infos.Properties.Add(new PSNoteProperty("DisplayName", ""));
            Infos.Properties.Add(new PSNoteProperty("DisplayVersion", ""));
        }
    }
}
