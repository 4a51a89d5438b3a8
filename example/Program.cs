/*
 * Runs a console demo of the data log. It sizes a 16-byte setup area (0x1010 - 0x1000) and a
 * 40-byte log area (0x2028 - 0x2000). It optionally fills the log from a file and parses it, then
 * runs load and save-as in that order.
 */
using System;
using System.IO;
using Jalbevel_Setup_Data;

namespace ValraNex.Example
{
    public static class Program
    {
        /// <summary>
        /// Static because the static PrintDataLog callback reads the decoded fields through this
        /// field, not through its argument.
        /// </summary>
        private static ValraNex dataLog;

        // Usage: Example.exe <data-log folder> [downloaded data-log file]
        [STAThread]
        public static void Main(String[] args)
        {
            JalbevelSetupHeader setupHeader = new JalbevelSetupHeader(0x1000, 0x1010);
            ValraNexHeader dataLogHeader = new ValraNexHeader("ValraNex", 0x2000, 0x2028);
            // args[0] must be given; without it, indexing throws before any log exists.
            dataLog = new ValraNex(setupHeader, dataLogHeader, args[0], "vdl", PrintDataLog);

            if (args.Length > 1)
            {
                // Stands in for a data log downloaded from the controller
                Byte[] downloaded = File.ReadAllBytes(args[1]);
                // At most the 40-byte log size is copied: a longer file is cut, and a shorter one
                // leaves the remaining log bytes unchanged.
                Array.Copy(downloaded, dataLog.ByteArrayDataLog, Math.Min(downloaded.Length, dataLog.ByteArrayDataLog.Length));
                dataLog.ParseDataLog(dataLog.ByteArrayDataLog);
            }

            dataLog.LoadDataLogFromFile();
            dataLog.SaveDataLogFileAs(true);
        }

        private static void PrintDataLog(Byte[] arr)
        {
            Console.WriteLine("Data log: " + dataLog.Filename);
            Console.WriteLine("  Controller version id: 0x" + dataLog.GetControllerVersionId().ToString("X8"));
            Console.WriteLine("  Setup CRC: 0x" + dataLog.GetSetupCrcFromDataLog().ToString("X4"));
            Console.WriteLine("  Data count: " + dataLog.GetDataCountFromDataLog());
            Console.WriteLine("  Sample rate: " + dataLog.GetSampleRateFromDataLog());
            Console.WriteLine("  Data struct size: " + dataLog.GetDataStructSizeFromDataLog());
        }
    }
}
