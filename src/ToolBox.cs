using System;
using System.IO;

namespace Cairsoft
{
    static class ToolBox
    {
        static readonly object verrou = new object();

        /// <summary>
        /// Appends a dated line to log.txt in the data folder.
        /// </summary>
        public static void EcrireLog(string message)
        {
            lock (verrou)
            {
                File.AppendAllText(Program.DataPath + "log.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }
    }
}
