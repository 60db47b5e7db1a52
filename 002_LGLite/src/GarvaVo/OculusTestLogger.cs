/*
 * Mirrors text to an optional log file and, unless disabled, to the console. If the file cannot be
 * opened, only console output remains and no error is reported. The file stays open across calls,
 * so CloseFile must be called last for buffered text to reach disk.
 */
using System;
using System.IO;

namespace GarvaVo
{
    public class OculusTestLogger
    {
        protected StreamWriter LogFile;
        protected bool bWriteToConsole = true;

        public OculusTestLogger() { }   // No File Output Mode

        public OculusTestLogger(string filename, bool writeToConsole = true)
        {
            try
            {
                LogFile = new StreamWriter(filename, false);
            }
            catch (Exception)
            {
                LogFile = null;
            }

            bWriteToConsole = writeToConsole;
        }

        public void WriteLine(string input)
        {
            if (LogFile != null)
            {
                LogFile.WriteLine(input);
            }

            if (bWriteToConsole)
            {
                Console.WriteLine(input);
            }
        }

        public void Write(string input)
        {
            if (LogFile != null)
            {
                LogFile.Write(input);
            }

            if (bWriteToConsole)
            {
                Console.Write(input);
            }
        }


        /// <summary>
        /// Writing after this call would hit a closed writer, so it must be the final call.
        /// </summary>
        public void CloseFile()
        {
            if (LogFile != null)
            {
                LogFile.Close();
            }
        }
    }
}
