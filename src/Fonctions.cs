/*
 * Holds static helpers for timestamps, log and shortcut folders, account and module paths, and a
 * reader that finds a .lnk file by its target. The log file name depends on
 * GlobaleVariables.SoftwareInfos, so it changes once that value is set.
 */
using System;
using System.IO;
using System.Text;

namespace Module
{
    public static class Fonctions
    {
        internal static string DateShort()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        internal static string LogFolder()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WAP", "Logs");
        }

        internal static string LogFilePath()
        {
            // Before SoftwareInfos is set, the name falls back to WAP.log.
            return System.IO.Path.Combine(LogFolder(), (GlobaleVariables.SoftwareInfos ?? "WAP") + ".log");
        }

        internal static bool Contient(string Text, string Part)
        {
            return Text.Contains(Part);
        }

        internal static string DESKTOP()
        {
            return System.IO.Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Desktop");
        }

        internal static string StartMenu()
        {
            return System.IO.Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Microsoft", "Windows", "Start Menu");
        }

        internal static string FindShortcutToTarget(string Folder, string TargetPath)
        {
            if (!Directory.Exists(Folder))
            {
                return null;
            }

            // Also searches subfolders and returns the first match in enumeration order. It
            // returns null when nothing matches or the folder is missing.
            foreach (string lnkFilePath in Directory.GetFiles(Folder, "*.lnk", SearchOption.AllDirectories))
            {
                // Shell Link format : 76 bytes header, LinkFlags at offset 20
                byte[] lnk = File.ReadAllBytes(lnkFilePath);
                int linkFlags = BitConverter.ToInt32(lnk, 20);
                int linkInfo = 76;

                if ((linkFlags & 0x1) != 0)   // HasLinkTargetIDList : skip the ID list
                {
                    // IDListSize is a 2-byte field at offset 76 that does not count itself, so a
                    // size of 300 puts LinkInfo at 76 + 2 + 300 = 378.
                    linkInfo += 2 + BitConverter.ToUInt16(lnk, 76);
                }

                if ((linkFlags & 0x2) == 0)   // no LinkInfo : no LocalBasePath
                {
                    continue;
                }

                // The offset read here is relative to the LinkInfo start. Each string runs up to
                // its NUL terminator and is decoded with Encoding.Default.
                string ReadString(int offset)
                {
                    int start = linkInfo + BitConverter.ToInt32(lnk, linkInfo + offset);
                    return Encoding.Default.GetString(lnk, start, Array.IndexOf(lnk, (byte)0, start) - start);
                }

                // LocalBasePath + CommonPathSuffix
                if (string.Equals(ReadString(16) + ReadString(24), TargetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return lnkFilePath;
                }
            }

            return null;
        }

        internal static string Path()
        {
            return System.IO.Path.GetDirectoryName(typeof(Fonctions).Assembly.Location);
        }

        internal static string GetAccountName()
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }
    }
}
