/*
 * Thin logging front end that passes level, format string and arguments, unformatted, to a
 * delegate supplied by the caller, and does nothing when none is given. Extended tracing is
 * switched on or off once, in the constructor, and Debug calls are removed from callers built
 * without the DEBUG symbol.
 */
namespace ZalreNix
{
    using System;
    using System.Diagnostics;

    public sealed class Logger
    {
        [Flags]
        public enum LogLevel
        {
            /// <summary>
            /// Single-bit values, so a writer can filter by mask, e.g. Error | Warning is 6.
            /// </summary>
            FatalError =    0x00000001,
            Error =         0x00000002,
            Warning =       0x00000004,
            Info =          0x00000008,
            Trace =         0x00000010,
            Debug =         0x00000020
        }

        public delegate void LogWriter(LogLevel level, string format, params object[] args);

        public Logger()
            : this(null)
        {}

        public Logger(LogWriter logWriter)
        {
            _logWriter = logWriter;
            // Read once; changing the setting later has no effect on an existing instance.
            _isExtendedLogging = IsExtendedLogging();
        }

        public void FatalError(string format, params object[] args)
        {
            Write(LogLevel.FatalError, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Write(LogLevel.Warning, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public void Trace(string format, params object[] args)
        {
            Write(LogLevel.Trace, format, args);
        }

        public void ExtendedTrace(string format, params object[] args)
        {
            // Extended output uses the Trace level, so a writer cannot tell it apart from an
            // ordinary trace.
            if (_isExtendedLogging)
            {
                Write(LogLevel.Trace, format, args);
            }
        }

        [Conditional("DEBUG")]
        public void Debug(string format, params object[] args)
        {
            Write(LogLevel.Debug, format, args);
        }

        public void Write(LogLevel level, string format, params object[] args)
        {
            if (_logWriter != null)
            {
                _logWriter(level, format, args);
            }
        }

        private bool IsExtendedLogging()
        {
            try
            {
                // Only the value's presence matters: any non-null value enables extended logging,
                // whatever it holds, and any failure while reading it leaves extended logging off.
                if (Utilities.MonitorRegistrySettings.Get().GetValue(Utilities.MonitorRegistrySettings.ExtendedLogging) != null)
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private readonly LogWriter _logWriter;
        private readonly bool _isExtendedLogging;
    }
}
