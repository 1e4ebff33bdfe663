/*
 * Writes timestamped, level-tagged lines to POSPC.LOG inside the directory named by the registry,
 * gated by the ISLog setting. The constructor fixes the file path once and may write a header
 * line. Each log call re-reads ISLog, so logging can be switched on or off in the registry without
 * building a new logger. Every line opens, writes and closes the file, and write errors reach the
 * caller.
 */
using System;
using System.IO;
using System.Text;

namespace CommonCode
{
    public class SimpleLogger
    {

        /// <summary>
        /// Levels only choose the tag text; nothing filters by level, so TRACE lines are written
        /// just as FATAL ones are.
        /// </summary>
        enum LogLevel
        {
            TRACE = 0,
            INFO = 1,
            DEBUG = 2,
            WARNING = 3,
            ERROR = 4,
            FATAL = 5
        }

        string DatetimeFormat;
        string Filename;        

        bool _active;

        /// <summary>
        /// All file work below needs ISLog to be 1. A missing file is created holding only the
        /// header line; for an existing file, append false rewrites it with just the header, while
        /// append true leaves it unchanged.
        /// </summary>
        public SimpleLogger(bool append = false)
        {
            _active = true;

            // This format gives a 23-character timestamp including milliseconds.
            DatetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

            Registery regis = new Registery();

            // Set whatever ISLog is, so a logger built while it was off writes once it is 1.
            // The path must end in a separator, which Set_LogPathName ensures.
            Filename = regis.Get_LogPathName() +"POSPC.LOG";

            if (regis.Get_ISLOG() == 1)
            {

                string dirname = regis.Get_LogPathName();
                string filemsg = Filename +" is created.";

                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(dirname)) {
                    if (dirname != null) Directory.CreateDirectory(dirname);
                }


                if(!File.Exists(Filename))
                {
                    // Passing append false starts the new file, and the return skips the second
                    // header write below.
                    WriteLine(DateTime.Now.ToString(DatetimeFormat) + " " + filemsg , false);
                    return;
                }


                if (append == false)
                {
                    WriteLine(DateTime.Now.ToString(DatetimeFormat) + " " + filemsg , false);
                }
            }

        }

        /// <summary>
        /// false silences this instance whatever ISLog says.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
        }

        public void Debug(string text)
        {
            WriteFormattedLog(LogLevel.DEBUG, text);
        }

        public void Error(string text)
        {
            WriteFormattedLog(LogLevel.ERROR, text);
        }

        public void Fatal(string text)
        {
            WriteFormattedLog(LogLevel.FATAL, text);
        }

        public void Info(string text)
        {
            WriteFormattedLog(LogLevel.INFO, text);
        }

        public void Trace(string text)
        {
            WriteFormattedLog(LogLevel.TRACE, text);
        }

        public void Warning(string text)
        {
            WriteFormattedLog(LogLevel.WARNING, text);
        }

        private void WriteFormattedLog(LogLevel level, string text)
        {
            if (_active == false) return;


            // The registry is read on every log call, so an ISLog change takes effect at the next
            // line.
            Registery regis = new Registery();

            if (regis.Get_ISLOG() == 1)
            {
                                

                string pretext;
                switch (level)
                {
                    // Each prefix after the timestamp is 11 characters, e.g. " [INFO]    " and "
                    // [WARNING] ", so message text always starts in the same column.
                    case LogLevel.TRACE:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [TRACE]   ";
                        break;
                    case LogLevel.INFO:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [INFO]    ";
                        break;
                    case LogLevel.DEBUG:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [DEBUG]   ";
                        break;
                    case LogLevel.WARNING:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [WARNING] ";
                        break;
                    case LogLevel.ERROR:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [ERROR]   ";
                        break;
                    case LogLevel.FATAL:
                        pretext = DateTime.Now.ToString(DatetimeFormat) + " [FATAL]   ";
                        break;
                    default:
                        pretext = "";
                        break;
                }

                WriteLine(pretext + text);
            }


        }

        private void WriteLine(string text , bool append = true)
        {
            try
            {            
                // StreamWriter creates the file when absent and truncates it first when append is
                // false; empty text still opens the file, so WriteLine("", false) would leave it
                // empty.
                using (StreamWriter outputFile = new StreamWriter(Filename, append, Encoding.UTF8))
                {
                    if (text != "") outputFile.WriteLine(text);
                }
            }

            catch
            {
                // The exception is rethrown unchanged, so a missing drive or denied access
                // surfaces in the code that called the log method.
                throw;
            }
        }
                
    }
}
