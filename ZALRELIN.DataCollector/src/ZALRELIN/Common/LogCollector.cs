/*
 * Records the progress of a multi-step job and reports it to the data collector. Each named step
 * maps to a StepInfo holding times, a status code and a message, and SetStepBegin, SetStepInfo and
 * SetStepEnd create that entry on first use. Free key-value pairs sit in a second dictionary.
 * SubmitCollectData first copies every step into it as a pair, then either submits the pairs at
 * once or passes them to the deferred path. When a log path is given, debug lines also go to a
 * FileLoger there, and that file can be submitted or deleted.
 */
namespace ZALRELIN.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.IO;
    using System.Diagnostics;
    using System.Threading;

    using Syromex;
    using ZALRELIN.UI.DataCollectUtil;

    public class StepInfo
    {
        public DateTime starttime;  //开始时间
        public int status;  //步骤执行解果状态,0:成功,1:失败
        public string info; //记录步骤执行消息
        public DateTime endtime;    //完成时间

        /// <summary>
        /// Both times start at construction, so a step set only through SetStepInfo keeps its
        /// creation time as its start.
        /// </summary>
        public StepInfo()
        {
            starttime = DateTime.Now;
            status = 0;
            info = String.Empty;
            endtime = DateTime.Now;
        }
    }

    public class LogCollector
    {
        private IDictionary<string, StepInfo> dicStepInfos = null;  //记录步骤信息
        private Dictionary<string, string> dicDatas = null;         //记录一组键值对

        FileLoger loger = null;     //数据收集Log日志
        string logPath = String.Empty;

        /// <summary>
        /// Guards only the lookup-or-add on dicStepInfos; the fields of a returned StepInfo are
        /// changed outside the lock.
        /// </summary>
        private object dicLock = new object();      //线程锁

        public LogCollector(String logPath)
        {
            Trace.WriteLine("LogPath = " + logPath);
            // Without a path no FileLoger exists, so file logging, SubmitLogFile and RemoveLogFile
            // do nothing, while Log still writes to Trace.
            if (!String.IsNullOrEmpty(logPath))
            {
                loger = new FileLoger(LogLevel.All, logPath);
                this.logPath = logPath;
            }

            dicDatas = new Dictionary<string, string>();
            dicStepInfos = new Dictionary<string, StepInfo>();
        }

        /// <summary>
        /// Clears steps and pairs but keeps the log file and its logger.
        /// </summary>
        public void ResetData()
        {
            ResetSetpInfo();
            ResetDataValue();
        }

        protected void ResetSetpInfo()
        {
            dicStepInfos.Clear();
        }

        protected void ResetDataValue()
        {
            dicDatas.Clear();
        }

        protected void ResetLog()
        {
            // A fresh FileLoger on the same path and level replaces the old one; nothing happens
            // when none was created.
            if (loger != null)
            {
                loger = new FileLoger(loger.Level, logPath);
            }
        }

        #region StepInfo APIS

        /// <summary>
        /// 步骤编码：
        ///      对结果进行标记，0表示成功，1-N表示不同的失败状态
        /// </summary>
        /// <param name="step">唯一标记执行的步骤。如C1:表示第一步</param>
        /// <param name="status">0表示成功，1-N表示不同的失败状态</param>
        /// <param name="info">步骤执行消息</param>
        public void SetStepInfo(String step, int status, String info)
        {
            // A step not seen before is created here, so status and info can be recorded without a
            // prior SetStepBegin.
            StepInfo si = GetStepInfo(step);
            si.status = status;
            si.info = info;
            si.endtime = DateTime.Now;

            //Log
            Log(LogLevel.Debug, String.Format("Step = {0} Status = {1} Info = {2}", step, status, info));
        }

        public void SetStepInfo(Enum step, int status, string info)
        {
            // The enum member's name becomes the key, so this overload and the string overload
            // share an entry when the names match.
            SetStepInfo(step.ToString(), status, info);
        }

        public void SetStepBegin(string step)
        {
            StepInfo si = GetStepInfo(step);
            // Both times restart, but status and info from an earlier SetStepInfo stay and are
            // logged as they are.
            si.starttime = si.endtime = DateTime.Now;

            Log(LogLevel.Debug, String.Format("BeginStep = {0} Status = {1} Info={2}", step, si.status, si.info));
        }

        public void SetStepEnd(string step)
        {
            StepInfo si = GetStepInfo(step);
            si.endtime = DateTime.Now;

            Log(LogLevel.Debug, String.Format("EndStep = {0} Status = {1} Info={2}", step, si.status, si.info));
        }

        /// <summary>
        /// Returns the existing entry or adds a new one, so each step name maps to a single
        /// StepInfo.
        /// </summary>
        protected StepInfo GetStepInfo(String step)
        {
            StepInfo si = null;
            Monitor.Enter(dicLock);
            try
            {
                if (dicStepInfos.ContainsKey(step))
                {
                    si = dicStepInfos[step];
                }
                else
                {
                    si = new StepInfo();
                    dicStepInfos.Add(step, si);
                }
            }
            finally
            {
                Monitor.Exit(dicLock);
            }
            return si;
        }

        /// <summary>
        /// Unlike GetStepInfo, a missing step yields null and nothing is added.
        /// </summary>
        protected StepInfo FindStepInfo(String step)
        {
            StepInfo si = null;
            Monitor.Enter(dicLock);
            try
            {
                if (dicStepInfos.ContainsKey(step))
                {
                    si = dicStepInfos[step];
                }
            }
            finally
            {
                Monitor.Exit(dicLock);
            }
            return si;
        }
        #endregion

        #region Submit Datas
        /// <summary>
        ///     提交收集到的步骤信息和键值对数据
        /// </summary>
        /// <param name="action">唯一标记提交步骤。如DC:表示提交进度</param>
        /// <param name="submitRightNow">是否立即提交</param>
        public void SubmitCollectData(string action, bool submitRightNow)
        {
            // Steps must be folded into dicDatas before either branch reads it.
            PrepareDatas();

            if (submitRightNow)
            {
                CollectDataBase wsu = new CollectDataBase(); 
                // Every pair, including the step entries added by PrepareDatas, becomes one
                // appended item.
                foreach (KeyValuePair<String, String> kvp in dicDatas)
                {
                    wsu.Append(kvp.Key.ToString(), kvp.Value.ToString());
                }
                DataCollectorHelper.SubmitDataCollector(action, wsu);
            }
            else
            {
                // Here the dictionary itself is handed over instead of being built into a
                // CollectDataBase.
                DataCollectorHelper.WAFCollectData(action, dicDatas);
            }
        }

        public void SubmitLogFile()         //收集Log信息时，需要在收集收集数据环节调用
        {
            if (loger != null)
            {
                DataCollectorHelper.SubmitLogFile(loger.LogPath);
            }
        }

        public void RemoveLogFile()
        {
            // A delete failure, such as a locked file, is ignored.
            try
            {
                if (loger != null && File.Exists(loger.LogPath))
                {
                    File.Delete(loger.LogPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 将StepInfo转换为KV数据
        /// </summary>
        private void PrepareDatas()
        {
            // The header goes only to the file logger, not to Trace.
            LogInfo("======== Step Info ========");

            if (dicStepInfos != null)
            {
                foreach (String step in dicStepInfos.Keys)
                {
                    StepInfo si = dicStepInfos[step];
                    // Each step becomes key = step name and value = "status : info", so step C1
                    // with status 1 and info timeout yields "1 : timeout". A pair already stored
                    // under that name is overwritten.
                    SetDataValue(step, String.Format("{0} : {1}", si.status, si.info));
                }
            }

        }

        public void SetDataValue(String key, String value)
        {
            // A null key or value is dropped silently; a repeated key replaces the earlier value.
            if (key == null || value == null)
            {
                return;
            }
            Log(LogLevel.Debug, String.Format("{0} = {1}", key, value));

            if (dicDatas != null)
            {
                dicDatas[key] = value;
            }
        }

        public void SetDataValue(Enum key, String value)
        {
            SetDataValue(key.ToString(), value);
        }

        public String GetDataValue(String key)
        {
            // A missing key and a key stored with an empty value both return String.Empty.
            if (dicDatas.ContainsKey(key))
            {
                return dicDatas[key];
            }
            return String.Empty;
        }

        #endregion

        #region Log APIs

        public void LogInfo(string line)
        {
            if (loger != null)
            {
                loger.WriteLine(LogLevel.Debug, line);
            }
        }

        public void LogError(string line)
        {
            if (loger != null)
            {
                loger.WriteLine(LogLevel.Error, line);
            }
        }

        public void Log(LogLevel logLevel, string line)
        {
            // Every line reaches Trace with the DCDC prefix even without a file logger; LogInfo,
            // LogError and the array overload write only to the file.
            Trace.WriteLine(string.Format("DCDC : {0}", line));
            if (loger != null)
            {
                loger.WriteLine(logLevel, line);
            }
        }

        public void Log(LogLevel logLevel, String[] lines)
        {
            if (loger != null)
            {
                loger.WriteLine(logLevel, lines);
            }
        }

        #endregion
    }
}
