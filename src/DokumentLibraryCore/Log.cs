/*
 * Log is a process-wide logger built around one static instance. initLog sets its outputs (Trace,
 * console, a progress callback) and its level threshold. LogAdd forwards to LogMsg, which filters
 * by level and writes to each enabled output. LogToFIle is separate from that pipeline and appends
 * to one file per day under a Logs folder.
 */
using System;

namespace DokumentLibraryCore
{
    public interface PostepOperacjiInterface
    {
        void addStep(string step);
    }
    public class Log
    {
        /// <summary>
        /// Before initLog runs, console output is on and the threshold is 0, so only calls that use
        /// the default level are printed.
        /// </summary>
        public static Log loginstance = new Log();
        PostepOperacjiInterface po;
        bool diag;
        bool cons = true;
        bool gui;
        string name;
        int logLevel;


        public static void initLog(bool diagnostic, bool console, bool gui, string appName, int logLevel, PostepOperacjiInterface poi)
        {

            Log.loginstance.po = poi;
            Log.loginstance.diag = diagnostic;
            Log.loginstance.cons = console;
            Log.loginstance.gui = gui;
            Log.loginstance.logLevel = logLevel;
            Log.loginstance.name = appName;
        }
        public static void Message(string message)
        {

        }
        public static void LogAdd(string msg, int level = 0, string cat = "", int objecId = 0)
        {
            Log.loginstance.LogMsg(msg, level, cat, objecId);
        }

        public bool dodajDoBazy(string msg, int level, string cat, int objektId)
        {
            try
            {
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        
        }
        public void LogMsg(string msg, int level, string cat, int objektId)
        {
            // Level 0 means "use the threshold", so such messages always pass the filter. For
            // example, with logLevel 3, LogAdd(msg) is printed at level 3, while LogAdd(msg, 4) is
            // dropped.
            if (level == 0)
            {
                level = logLevel;
            }
            dodajDoBazy(msg, level, cat, objektId);
            if (objektId != 0)
            {
                // The object id is appended before filtering, so every output shows it, as in
                // "msg[42]".
                msg = msg + "[" + objektId.ToString() + "]";

            }
            if (level <= logLevel)
            {
                if (cat == "")
                {
                    cat = name;
                }
                if (diag)
                {
                    try
                    {
                        System.Diagnostics.Trace.WriteLine(msg, cat);
                    }
                    catch
                    {
                        // One Trace failure turns Trace output off for the rest of the process.
                        diag = false;
                    }
                }
                if (cons)
                {
                    System.Console.WriteLine(cat + ":" + msg);
                }
                // Progress output needs both the gui flag and a callback; without a callback it is
                // skipped silently.
                if (gui && po != null)
                {
                    po.addStep(msg);
                }
            }
        }

        public static void LogToFIle(string Message, string FileName)
        {
            var path = Erp.LogPath;
            if (string.IsNullOrEmpty(path))
            {
                // With no Erp.LogPath set, the Logs folder is created under the application base
                // directory.
                path = AppDomain.CurrentDomain.BaseDirectory;
            }
            path = System.IO.Path.Combine(path, "Logs");

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            if(string.IsNullOrEmpty(FileName))
                FileName = "ServiceLog";


            // ToShortDateString follows the current culture. Only '/' is replaced, so dates
            // written with '.' or '-' keep those characters in the file name.
            string filepath = System.IO.Path.Combine(path, FileName + "_" +  DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");   //Text File Name
            if (!System.IO.File.Exists(filepath))
            {
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }

            }
            else
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }

            }
        }
    }
}
