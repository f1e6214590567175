/*
 * Sends diagnostic lines to the console, to debug.log under the application-data folder, and to QC
 * when it is set. The private constructor, run once by the static DC initializer, opens the file,
 * trims an oversized log and writes a start banner. WriteLine timestamps each file line, and Close
 * releases the writer and then the stream. The static fp, sr, QC and PassedInit fields hold the
 * state that these methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using COMClass;

namespace ScratchOperatingSoftware
{
    public class DebugConsole
    {
        private DebugConsole()
        {
            PassedInit = true;
            try
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    @"Scratch Operating Software"));

                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    @"Scratch Operating Software") + @"\debug.log"))
                {
                    FileInfo fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   @"Scratch Operating Software") + @"\debug.log");
                    // Above 8388608 bytes only the newer half of the lines is kept: for 7 lines
                    // GetRange(4, 3) keeps indices 4 to 6, and because ceiling plus floor equals
                    // the count, the range always ends at the last line.
                    if (fi.Length > 8388608) // 8mb 
                    {
                        List<string> lines = new List<string>(File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   @"Scratch Operating Software") + @"\debug.log", Encoding.UTF8));
                        File.WriteAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   @"Scratch Operating Software") + @"\debug.log", lines.GetRange((int)Math.Ceiling(lines.Count / 2.0), (int)Math.Floor(lines.Count / 2.0)).ToArray());
                    }
                    fp = new FileStream(
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    @"Scratch Operating Software") + @"\debug.log",
                                    FileMode.Append,
                                    FileAccess.Write);
                }
                else
                {
                    fp = new FileStream(
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    @"Scratch Operating Software") + @"\debug.log",
                                    FileMode.Create,
                                    FileAccess.Write);
                }
                sr = new StreamWriter(fp);
                // AutoFlush sends every line to the file as soon as it is written, with no
                // explicit flush.
                sr.AutoFlush = true;
                sr.WriteLine();
                sr.WriteLine();
                sr.WriteLine(@"Start Operating Software: " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                sr.WriteLine();
                sr.WriteLine();
            }
            catch (Exception)
            {
                PassedInit = false;
            }
        }
        /// <summary>
        /// Static initializers run in textual order, so this runs the constructor before anything
        /// else. The fields below have no initializers and so keep what the constructor set; giving
        /// one an initializer would overwrite that value.
        /// </summary>
        public static DebugConsole DC = new DebugConsole();
        public static FileStream fp;
        public static StreamWriter sr;
        public static QCCOM QC;
        public static bool PassedInit;

        /// <summary>
        /// WriteLine writes the line to the default output and the log file.
        /// </summary>
        /// <param name="Line"></param>
        public static void WriteLine(string Line)
        {
            Console.WriteLine(Line);
            // File and QC writes sit in a try that discards exceptions, so their failures never
            // reach the caller. File writes happen only when PassedInit is true.
            try
            {
                if (PassedInit)
                {
                    sr.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + ": " + Line);
                }
                if (QC != null)
                {
                    QC.LogMessage("DBC:\t" + Line);
                }
            }
            catch (Exception) { };
        }
        public static void Close()
        {
            // The null-conditional calls skip whichever object was never created.
            DebugConsole.sr?.Close();
            DebugConsole.fp?.Close();
        }
    }
}
