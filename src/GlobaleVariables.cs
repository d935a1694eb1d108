/*
 * Static state shared across the module. ACTION stays null until a session sets it; cmdlets treat
 * null as no session and branch on INSTALL or UNINSTALL.
 */
using System;

namespace Module
{
    static class GlobaleVariables
    {
        public static DateTime InstallationTimeBegin;
        public static DateTime InstallationTimeEnd;
        public static int InstallationSpaceFreeBegin;
        public static int InstallationSpaceFreeEnd;
        public static string ModuleVersion = "1.3";
        public static string ACTION = null;
        public static string SoftwareInfos = null;
    }
}
