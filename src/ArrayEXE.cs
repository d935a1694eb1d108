/*
 * Plain mutable record describing one installed program, with public fields and an empty
 * constructor so callers fill it directly.
 */
using System.Management.Automation;

namespace Module
{
    public class ArrayEXE
    {
        public string Location;
        public string DisplayName;
        public string Publisher;
        public string DisplayVersion;
        public string UninstallExe;
        public string UninstallArg;
        public string InstallLocation;
        public ArrayEXE()
        {
        }
    }
}
