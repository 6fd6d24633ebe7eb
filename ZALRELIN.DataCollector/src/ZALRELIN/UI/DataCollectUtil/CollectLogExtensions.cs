/*
 * Lets a LogLabel value log directly, as in label.LogInfo(key, detail), by forwarding to the
 * CollectLogger built for that label.
 */
namespace ZALRELIN.UI.DataCollectUtil
{
    using System;
    using System.Collections.Generic;

    public static class CollectLogExtensions
    {
        #region Extensions

        /// <summary>
        /// One logger per LogLabel value, built once. Building them leaves the shared level at
        /// Info|Error. A value not defined in LogLabel throws KeyNotFoundException.
        /// </summary>
        static Dictionary<LogLabel, CollectLogger> loggers;
        static CollectLogExtensions()
        {
            loggers = new Dictionary<LogLabel, CollectLogger>();

            // Runs once before first use; Enum.GetValues yields every defined label, so every
            // label gets a logger named by its ToString text.
            foreach (LogLabel label in Enum.GetValues(typeof(LogLabel)))
            {
                loggers.Add(label, new CollectLogger(label.ToString()));
            }
        }

        public static bool LogInfo(this LogLabel label, string infoKey, string infoDetail)
        {
            // The logger's bool result is handed back unchanged; this and the other four methods
            // differ only in which logger method they call.
            return loggers[label].LogInfo(infoKey, infoDetail);
        }

        public static bool LogError(this LogLabel label, string errorKey, string errorDetail)
        {
            return loggers[label].LogError(errorKey, errorDetail);
        }

        public static bool LogTrace(this LogLabel label, string traceKey, string traceDetail)
        {
            return loggers[label].LogTrace(traceKey, traceDetail);
        }

        public static bool LogDebug(this LogLabel label, string debugKey, string debugDetail)
        {
            return loggers[label].LogDebug(debugKey, debugDetail);
        }

        public static bool LogWarn(this LogLabel label, string warnKey, string warnDetail)
        {
            return loggers[label].LogWarn(warnKey, warnDetail);
        }
        #endregion
    }
}
