/*
 * Provides a static log4net facade for the service. The static constructor reads a verbosity level
 * from the 32-bit registry view, falling back to Warning. It then configures an Application
 * event-log appender and a trace appender whose thresholds come from that level. Because the
 * static constructor runs before any member is used, the appenders exist before the first Write
 * call. Each Write method formats its message, appends the caller's member name, file name and
 * line through GetLogMessage, and passes it with an optional exception to the shared ILog.
 * ConfigureConsoleLogger can be called afterwards to add a console appender with threshold All.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;

namespace PNFWatchService
{
    public static class Logger
    {
        /// <summary>
        /// Name of the registry value under the MeshCommander key that the static constructor casts
        /// to VerbosityLevel.
        /// </summary>
        const string _log_level_reg_value = "LoggingLevel";

        /// <summary>
        /// Set by the static constructor and overwritten with Debug by ConfigureConsoleLogger;
        /// appenders read it only when they are built, so a later change leaves existing thresholds
        /// as they were.
        /// </summary>
        static VerbosityLevel _currentVerbosityLevel;
        private const VerbosityLevel _default_verbosity_level = VerbosityLevel.Warning;

        private static readonly ILog Log;

        /// <summary>
        /// Numeric values run from None = 0 to Debug = 4, so a registry DWORD of 3 selects Info.
        /// </summary>
        enum VerbosityLevel
        {
            None,
            Error,
            Warning,
            Info,
            Debug
        }

        static Logger()
        {
            Log = LogManager.GetLogger("MeshCommander PnfWatchService");
            try
            {
                // Assigned before the registry read so that a missing subkey or value leaves the
                // default in place.
                _currentVerbosityLevel = _default_verbosity_level;
                // Registry32 reads the 32-bit view, which on 64-bit Windows is the WOW6432Node
                // branch.
                using (var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var openSubKey = regKey.OpenSubKey(@"SOFTWARE\Open Source\MeshCommander"))
                    {
                        if (openSubKey != null)
                        {
                            // GetValue returns the default when the value is absent; a DWORD
                            // unboxes directly into the enum, while a string value throws
                            // InvalidCastException and lands in the catch. A number outside the
                            // enum, such as 9, is kept and later maps to Level.All.
                            _currentVerbosityLevel = (VerbosityLevel) openSubKey.GetValue(_log_level_reg_value, _default_verbosity_level);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure reading the registry, including a denied open or a cast error, falls
                // back to Warning instead of failing type initialization.
                _currentVerbosityLevel = _default_verbosity_level;
            }
            ConfigureLogger();
        }

        private static void ConfigureLogger()
        {
            var appenders = GetAppenders();
            // Attaches both appenders to the root logger of the default repository.
            BasicConfigurator.Configure(appenders);
            var hierarchy = (Hierarchy) LogManager.GetRepository();
            // The root accepts every level, so filtering happens only in each appender's
            // Threshold.
            hierarchy.Root.Level = Level.All;
        }

        private static IAppender[] GetAppenders()
        {
            // Example: verbosity Warning gives Level.Warn, so the event log gets Warn, Error and
            // Fatal entries.
            var eventLog = new EventLogAppender
            {
                LogName = "Application",
                ApplicationName = "MeshCommander",
                Layout = new PatternLayout("%message%newline%exception"),
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };
            if (eventLog.Threshold == Level.All) // the event log receives at most Info messages
            {
                eventLog.Threshold = Level.Info;
            }
            // ActivateOptions runs after all properties, including the capped threshold, are set
            // so the appender uses the final values.
            eventLog.ActivateOptions();

            var traceAppender = new TraceAppender
            {
                Layout = new PatternLayout("[%-5level] (%thread) - %message%newline%exception"),
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };
            traceAppender.ActivateOptions();

            return new IAppender[]
                   {
                       eventLog,
                       traceAppender,
                   };
        }

        /// <summary>
        /// None maps to Level.Off, which silences the appender; Debug and any unknown value both
        /// map to Level.All.
        /// </summary>
        private static Level GetLoggingLevelThreshold(VerbosityLevel verbosityLevel)
        {
            switch (verbosityLevel)
            {
                case VerbosityLevel.None:
                    return Level.Off;
                case VerbosityLevel.Error:
                    return Level.Error;
                case VerbosityLevel.Warning:
                    return Level.Warn;
                case VerbosityLevel.Info:
                    return Level.Info;
                case VerbosityLevel.Debug:
                    return Level.All;
                default:
                    return Level.All;
            }
        }

        /// <summary>
        /// Calling this triggers the static constructor first, so the event-log and trace appenders
        /// are already attached and this adds a console appender with threshold All beside them.
        /// Setting the field to Debug does not change the earlier appenders' thresholds.
        /// </summary>
        public static void ConfigureConsoleLogger()
        {
            _currentVerbosityLevel = VerbosityLevel.Debug;
            var consoleAppender = new ConsoleAppender
            {
                Layout = new PatternLayout("[%date] (%thread) %level - %message%newline%exception"),
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };
            consoleAppender.ActivateOptions();
            BasicConfigurator.Configure(consoleAppender);
        }

        /// <summary>
        /// Augment the given message to append the calling method 
        /// and the file name and line number where the underlying writing to the Log 
        /// is performed.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="caller">Name of calling method.</param>
        /// <param name="sourceFilePath">Path of source file to which the message correspond.</param>
        /// <param name="sourceLineNumber">Line number in source file to which the message correspond.</param>
        /// <returns>Instance of <see cref="string"/> representing the augmented log message to be written.</returns>
        private static string GetLogMessage(string message, string caller, string sourceFilePath, int sourceLineNumber)
        {
            var fileName = sourceFilePath;
            if (!string.IsNullOrEmpty(fileName))
            {
                fileName = System.IO.Path.GetFileName(fileName); 
            }
            return $"{message} (Source: {caller}, {fileName}:{sourceLineNumber})";
        }

        /// <summary>
        /// Its parameters carry no caller attributes, so callers must pass them or the suffix shows
        /// empty values and 0. It logs at Debug with an empty message, so only an appender with
        /// threshold All shows it; the event log caps at Info.
        /// </summary>
        internal static void WriteSbaException(Exception e, string memberName = "",
            string sourceFilePath = "", int sourceLineNumber = 0)
        {
            Log.Debug(GetLogMessage(string.Empty, memberName, sourceFilePath, sourceLineNumber), e);
        }

        /// <summary>
        /// msg is not passed to string.Format, so braces in it are logged literally. A call
        /// WriteError("x", ex) with an Exception binds here rather than to the single-argument
        /// format overload, because Exception is a closer match than object.
        /// </summary>
        public static void WriteError(string msg, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            // A null exception is accepted, and the %exception pattern then adds nothing.
            Log.Error(GetLogMessage(msg, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteError(string msg, object arg1, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            // string.Format throws FormatException when msg refers to an index beyond the one
            // argument, for example "{1}"; the exception reaches the caller.
            var message = string.Format(msg, arg1);
            Log.Error(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteError(string msg, object[] args, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            // An object[] argument binds here and supplies one value per placeholder: ("{0} of
            // {1}", new object[]{3, 5}) gives "3 of 5".
            var message = string.Format(msg, args);
            Log.Error(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteWarning(string msg, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            Log.Warn(GetLogMessage(msg, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteWarning(string msg, object arg1, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var message = string.Format(msg, arg1);
            Log.Warn(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteWarning(string msg, object[] args, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var message = string.Format(msg, args);
            Log.Warn(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        /// <summary>
        /// Same formatting as the Error and Warning single-argument overloads; the event log shows
        /// Info entries only when the verbosity is Info or Debug.
        /// </summary>
        public static void WriteInfo(string msg, object arg1, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var message = string.Format(msg, arg1);
            Log.Info(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteInfo(string msg, object[] args, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName]
            string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var message = string.Format(msg, args);
            Log.Info(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        public static void WriteInfo(string message, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            Log.Info(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }

        /// <summary>
        /// Emitted only by appenders with threshold All, meaning the trace appender at Debug or an
        /// unknown verbosity, or the console appender; the event log drops it.
        /// </summary>
        public static void WriteDebug(string message, Exception e = null,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            Log.Debug(GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber), e);
        }
    }
}
