/*
 * Sends single log entries to the data collector as small XML messages, filtered by level. The
 * filter is one static bit mask shared by every instance, and each constructor call sets it to
 * Info and Error, so Trace, Debug and Warn calls return false without sending anything.
 */
namespace ZALRELIN.UI.DataCollectUtil
{
    public class CollectLogger
    {
        static CollectLogLevel CollectLevel = CollectLogLevel.All;

        static bool Contain(CollectLogLevel collectLevel)
        {
            // The levels combine as bits: with Info|Error set, testing Trace gives 0 and thus
            // false.
            return (CollectLevel & collectLevel) != 0;
        }

        string label = "CollectLogger";

        public CollectLogger(string label)
        {
            this.label = label;
            // Because the field is static, this setting also applies to CollectLogger objects
            // created earlier.
            CollectLevel = CollectLogLevel.Info | CollectLogLevel.Error;            //目前只收集Info和Error级别的信息
        }

        private bool Collect(CollectLogLevel level, string key, string value)
        {
            // The label names both the root element and the submitted action. The key becomes a
            // child element name, so it must be a valid XML name.
            Syromex.WSDATA.WSDataUnit wsu = new Syromex.WSDATA.WSDataUnit(label);
            wsu.Append("LogLevel", level.ToString());
            wsu.Append(key, value);

            // A LogX method returns false either when its level is filtered out or when this call
            // returns false.
            return DataCollectorHelper.SubmitDataCollector(label, wsu);
        }

        public bool LogInfo(string infoKey, string infoDetail)
        {
            if (!Contain(CollectLogLevel.Info))
            {
                return false;
            }
            return Collect(CollectLogLevel.Info, infoKey, infoDetail);
        }

        public bool LogError(string errorKey, string errorDetail)
        {
            if (!Contain(CollectLogLevel.Error))
            {
                return false;
            }
            return Collect(CollectLogLevel.Error, errorKey, errorDetail);
        }

        public bool LogTrace(string traceKey, string traceDetail)
        {
            if (!Contain(CollectLogLevel.Trace))
            {
                return false;
            }
            return Collect(CollectLogLevel.Trace, traceKey, traceDetail);
        }

        public bool LogDebug(string debugKey, string debugDetail)
        {
            if (!Contain(CollectLogLevel.Debug))
            {
                return false;
            }
            return Collect(CollectLogLevel.Debug, debugKey, debugDetail);
        }

        public bool LogWarn(string warnKey, string warnDetail)
        {
            if (!Contain(CollectLogLevel.Warn))
            {
                return false;
            }
            return Collect(CollectLogLevel.Warn, warnKey, warnDetail);
        }
    }
}
