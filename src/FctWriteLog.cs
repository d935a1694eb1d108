/*
 * Writes a message to the console in an optional colour and appends the same text to the file from
 * Fonctions.LogFilePath. The Write-Log cmdlet converts any pipeline object with ToString and
 * forwards it to WriteLog, which the other cmdlets here call directly. Each call indents the line
 * and optionally prefixes Fonctions.DateShort. It creates the log folder when missing and opens
 * and closes the file, so no handle is kept between calls.
 */
using System;
using System.IO;
using System.Management.Automation;

namespace Module
{
    public static class FctWriteLog
    {
        /* CMDLET */
        [Cmdlet(VerbsCommunications.Write, "Log")]
        public class WriteLogCmd : Cmdlet
        {
            [Parameter(Position = 0, Mandatory = false, HelpMessage = "Message to log", ValueFromPipeline = true)]
            public object Message { get; set; }

            [Parameter(Position = 1, Mandatory = false, HelpMessage = "Log color (only in the console)")]
            public string Color { get; set; } = "White";
            
            /// <summary>
            /// Date is a bool rather than a switch, so it is turned off with -Date $false.
            /// </summary>
            [Parameter(Position = 2, Mandatory = false, HelpMessage = "To add or remove date at the begining of the line")]
            public bool Date { get; set; } = true;

            protected override void ProcessRecord()
            {
                // A null message writes nothing, not even an empty line.
                if (Message != null)
                {
                    string messageString = Message.ToString();
                    WriteLog(messageString, Color, Date);
                }
            }
        }
        internal static void WriteLog(string Message = "", string Color = "White", bool Date = true)
        {
            try
            {
                string PostMessage;

                if (Date)
                {
                    PostMessage = "  " + Fonctions.DateShort() + "  " + Message;
                }
                else
                {
                    PostMessage = "  " + Message;
                }

                // Colour names are parsed ignoring case, so "red" gives Red. An unknown name keeps
                // the current colour, and ResetColor stops the colour carrying into later output.
                if (Enum.TryParse(Color, true, out ConsoleColor cColor))
                {
                    Console.ForegroundColor = cColor;
                }
                Console.WriteLine(PostMessage);
                Console.ResetColor();

                // Write logs
                if (!Directory.Exists(Fonctions.LogFolder()))
                {
                    Directory.CreateDirectory(Fonctions.LogFolder());
                }
                using (StreamWriter w = File.AppendText(Fonctions.LogFilePath()))
                {
                    w.WriteLine(PostMessage);   
                }
            }
            catch (Exception e)
            {
                // Console or file errors are printed and swallowed, so a logging failure does not
                // interrupt the calling cmdlet.
                Console.WriteLine(e.ToString());
            }
        }
    }
}
