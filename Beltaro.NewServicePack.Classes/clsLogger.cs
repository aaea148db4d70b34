/*
 * Writes timestamped, level-tagged lines to FilesDel.log in the user's temp folder, opening and
 * closing the file on every write. The constructor writes a created line that replaces the file,
 * unless the file already exists and append is true. After that, the level methods append by
 * default. Setting GeraLog to false stops all writing.
 */
using System;
using System.IO;
using System.Text;

namespace Beltaro.NewServicePack.Classes
{
    public class clsLogger
    {
        [FlagsAttribute]
        enum LogLevel
        {
            TRACE = 0,
            INFO = 1,
            DEBUG = 2,
            WARNING = 3,
            ERROR = 4,
            FATAL = 5

        }

        private string DatetimeFormat;
        private string Filename;

        public bool GeraLog = true;

        #region Construtor
        public clsLogger(Boolean append = false)
        {
             string resultadoLog;

            this.DatetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            // GetTempPath ends with a directory separator, so the file name can be appended
            // directly.
            this.Filename = Path.GetTempPath() + @"FilesDel.log";
            resultadoLog = Filename + " is created.";

            if (!File.Exists(Filename))
            {
                // The text already starts with a timestamp and Info adds another in its prefix, so
                // this first line carries the time twice.
                this.Info(DateTime.Now.ToString(this.DatetimeFormat) + " " + resultadoLog, false, false);
            }
            else
            {
                if (!append)
                {
                    this.Info(DateTime.Now.ToString(this.DatetimeFormat) + " " + resultadoLog, false, false);
                }
            }
        }
        #endregion Construtor

        #region Methods

        /*--------------------- Debug --------------------- */
        public void Debug(string text, Boolean append = true, Boolean writeExternal = false)
        {
            this.WriteFormattedLog(LogLevel.DEBUG, text: text, append: append, writeExternal: writeExternal);
        }

        /*--------------------- Error --------------------- */
        public void Error(string text, Boolean append = true, Boolean writeExternal = false)
        {
            this.WriteFormattedLog(LogLevel.ERROR, text: text, append: append, writeExternal: writeExternal);
        }

        /*--------------------- Fatal --------------------- */
        public void Fatal(string text, Boolean append = true, Boolean writeExternal = false)
        {
            this.WriteFormattedLog(LogLevel.FATAL, text: text, append: append, writeExternal: writeExternal);
        }

        /*--------------------- Info --------------------- */
        public void Info(string text, Boolean append = true, Boolean writeExternal = false)
        {
            this.WriteFormattedLog(LogLevel.INFO, text: text, append: append, writeExternal: writeExternal);
        }

        /*--------------------- Trace --------------------- */
        public void Trace(string text, Boolean append = true, Boolean writeExternal = false)
        {
            this.WriteFormattedLog(LogLevel.TRACE, text: text, append: append, writeExternal: writeExternal);
        }

        /*--------------------- Warning --------------------- */
        public void Warning(string text, Boolean append = true, Boolean writeExternal = false)
        {

            this.WriteFormattedLog(LogLevel.WARNING, text: text, append: append, writeExternal: writeExternal);
        }

        /// <summary>
        /// Each defined level maps to a bracketed tag after the current time; for example, WARNING
        /// gives "&lt;time&gt; [WARNING] text". The default branch, reachable only with an
        /// undefined LogLevel value, adds no prefix.
        /// </summary>
        private void WriteFormattedLog(LogLevel level, string text, Boolean append = true, Boolean writeExternal = false)
        {
            string prefix;
            switch (level)
            {
                case LogLevel.TRACE:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [TRACE] ";
                    break;
                case LogLevel.INFO:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [INFO] ";
                    break;
                case LogLevel.DEBUG:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [DEBUG] ";
                    break;
                case LogLevel.WARNING:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [WARNING] ";
                    break;
                case LogLevel.ERROR:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [ERROR] ";
                    break;
                case LogLevel.FATAL:
                    prefix = DateTime.Now.ToString(this.DatetimeFormat) + " [FATAL] ";
                    break;
                default:
                    prefix = "";
                    break;
            }

            this.WriteLine(text: prefix + text, append: append);
        }
        private void WriteLine(string text, Boolean append = true)
        {
            // GeraLog is public and read on every write, so changing it takes effect from the next
            // line.
            if (GeraLog)
            {
                try
                {
                    // A new StreamWriter per call means each line is flushed and the file closed
                    // immediately, at the cost of reopening the file for every line.
                    using (StreamWriter file = new StreamWriter(Filename, append, Encoding.UTF8))
                    {
                        // Through WriteFormattedLog, text for a defined level always carries a
                        // prefix, so only an undefined level with empty text is skipped here. The
                        // file is still opened, and with append false truncated, even when nothing
                        // is written.
                        if (text != "")
                        {
                            file.WriteLine(text);
                        }
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        #endregion Methods
    }
}
