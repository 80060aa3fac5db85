/*
 * Static helpers used by the updater and ZipClass: a log writer that tags each line with the
 * calling method, time and date, path joining, exiting with a logged code, log masking for the
 * password line, and an administrator check.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;

namespace Updater
{
    public class Utilities
    {

        private static StreamWriter sw;

        public static void Exit(string ProgramDataFolder,int ExitNr)
        {
            // Depth 1 logs the method that called Exit.
            debug(ProgramDataFolder, "Updater.log", "Exit(" + ExitNr.ToString()+")", 1);
            Environment.Exit(ExitNr);
        }

        public static string glue(string val1, string val2)
        {
            // glue("C:\Data", "x.log") and glue("C:\Data\", "x.log") both give C:\Data\x.log.
            if (!val1.EndsWith(@"\"))
                return val1 + @"\" + val2;
            else
                return val1 + val2;
        }

        public static void debug(string ProgramDataFolder, string Filename, string Msg, int DepthNr)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            StackFrame stackFrame = stackTrace.GetFrame(DepthNr);  // get method calls (frames)
            string methodName = stackFrame.GetMethod().Name;

            // The file is opened for appending, written and closed on every call, so each entry
            // reaches disk at once. Frame DepthNr supplies the logged method name.
            sw= new StreamWriter(glue(ProgramDataFolder, Filename), true, Encoding.Unicode);

            // Write the Header
            String HeaderMsg = "";
            for (int i = 0; i < stackTrace.GetFrames().Length-1; i++)
                HeaderMsg+= " ";
            
            HeaderMsg = HeaderMsg + methodName + "|" + DateTime.Now.ToLongTimeString() + "|" + DateTime.Now.ToShortDateString() + "|" + Msg;
            
            sw.WriteLine(HeaderMsg);
            sw.Close();
        }

        // die Zeile mit dem FTP-Passwort wird nur maskiert ins Log geschrieben
        public static string hidePasswordLine(string line)
        {
            if (line != null && line.IndexOf("FTPPassword") > -1) return "FTPPassword=****";
            return line;
        }

        public static bool AdminRights()
        {

            // This policy makes Thread.CurrentPrincipal a WindowsPrincipal, which the cast on the
            // next line depends on.
            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            var principal = (WindowsPrincipal)Thread.CurrentPrincipal;
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
