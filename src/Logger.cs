using System;
using System.Diagnostics;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// This class is meant to provide a Log wrapper for SYRADEX Applications, the ability to turn logging on and off
    /// in the applications config file.
    /// SYRADEX Standard add to App Config
    ///    <system.diagnostics>
    ///        <switches>
    ///            <!--Can be set to 0 (Off). 1 (Error). 2 (Warning). 3 (Info), 4 (Verbose)-->
    ///            <add name="syradexSwitch" value="0" />
    ///        </switches>
    ///    </system.diagnostics>
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Reads its level from the syradexSwitch entry in the config file; when the entry is
        /// absent, the level stays Off and only WriteLine output appears.
        /// </summary>
        private static TraceSwitch tsSwitch = new TraceSwitch("syradexSwitch",
                                                              "Switch from config file");

        #region Public Properties
        /// <summary>
        /// Will return the current trace level
        /// </summary>
        private static string CurrentTraceLevel
        {
            get
            {
                return tsSwitch.Level.ToString();
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Will run a TraceError if the trace level is set to TraceError
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        public static void Error(string message)
        {
            Logger.Error(message, null);
        }

        /// <summary>
        /// Will run a TraceError if the trace level is set to TraceError
        /// </summary>
        /// <param name="ex">The exception tot be printer out to the log</param>
        public static void Error(Exception ex)
        {
            Logger.Error(ex, null);
        }

        /// <summary>
        /// Will run a TraceError if the trace level is set to TraceError
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        /// <param name="module">The name of the module that threw the error</param>
        public static void Error(string message, string module)
        {
            // Error output appears only when the switch level is at least Error (1).
            if (tsSwitch.TraceError)
            {
                System.Diagnostics.Trace.TraceError(FormatModuleText(module) + message);
            }
        }

        /// <summary>
        /// Will run a TraceError if the trace level is set to TraceError
        /// </summary>
        /// <param name="ex">The exception tot be printer out to the log</param>
        /// <param name="module">The name of the module that threw the error</param>
        public static void Error(Exception ex, string module)
        {
            if (tsSwitch.TraceError)
            {
                System.Diagnostics.Trace.TraceError(String.Format("{0}Exception:\r\n{1}", FormatModuleText(module), ex));
            }
        }

        /// <summary>
        /// Will run a TraceWarning if the trace level is set to TraceWarning
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        public static void Warning(string message)
        {
            Logger.Warning(message, null);
        }

        /// <summary>
        /// Will run a TraceWarning if the trace level is set to TraceWarning
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        /// <param name="module">The name of the module that needs the attention</param>
        public static void Warning(string message, string module)
        {
            // Output appears only at Warning (2) or higher.
            if (tsSwitch.TraceWarning)
            {
                System.Diagnostics.Trace.TraceWarning(FormatModuleText(module) + message);
            }
        }

        /// <summary>
        /// Will run a TraceInfo if the trace level is set to TraceInfo
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        public static void Info(string message)
        {
            Logger.Info(message, null);
        }

        /// <summary>
        /// Will run a TraceInfo if the trace level is set to TraceInfo
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        /// <param name="module">The name of the module that needs the attention</param>
        public static void Info(string message, string module)
        {
            // Output appears only at Info (3) or higher.
            if (tsSwitch.TraceInfo)
            {
                System.Diagnostics.Trace.TraceInformation(FormatModuleText(module) + message);
            }
        }

        /// <summary>
        /// Will run a Verbose if the trace level is set to Verbose
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        public static void Verbose(string message)
        {
            Logger.Verbose(message, null);
        }

        /// <summary>
        /// Will run a Verbose if the trace level is set to Verbose
        /// </summary>
        /// <param name="message">Message to be printed out to the log</param>
        /// <param name="module">The name of the module that needs the attention</param>
        public static void Verbose(string message, string module)
        {
            // Needs Verbose (4), but is written through TraceInformation, so listeners see it as
            // an information event.
            if (tsSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.TraceInformation(FormatModuleText(module) + message);
            }
        }

        public static void WriteLine(string message)
        {
            Logger.WriteLine(message, null);
        }

        /// <summary>
        /// Writes whatever the switch level is, including when it is Off.
        /// </summary>
        public static void WriteLine(string message, string module)
        {
            System.Diagnostics.Trace.WriteLine(FormatModuleText(module) + message);
        }

        #endregion

        /// <summary>
        /// Wll format the text in a standard format, it will prepend the module name to the
        /// log message.  This would be helpful while trying to view just a portion of the log.
        /// </summary>
        /// <param name="strModule"></param>
        /// <returns></returns>
        private static string FormatModuleText(string strModule)
        {
            // A null or empty module adds no prefix; otherwise the module name is followed by one
            // space.
            if (string.IsNullOrEmpty(strModule))
                return string.Empty;
            else
                return strModule + " ";
        }


    }
}
