using System;

namespace AI.Common.Log
{
    /// <summary>
    /// Levels of a log message. Spellings of one level share one value.
    /// </summary>
    public enum EnumLogType
    {
        Info = 0,
        LogInfo = Info,
        Log = Info,
        Normal = Info,
        WARN = 1,
        Error = 2,
        Exception = Error,
    }

    /// <summary>
    /// A log message: its level and its parts joined by spaces.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(EnumLogType logType, params string[] msg)
        {
            LogType = logType;
            Msg = string.Join(" ", msg);
        }

        public EnumLogType LogType { get; }
        public string Msg { get; }
    }
}
