/*
 * Serializes objects into WSDataUnit payloads by reflecting over their public properties, and
 * sends them to one of two collection back ends chosen at initialization. There are two queued
 * paths. DataCollectorHelper keeps a shared list of CollectWaitData that thread-pool workers drain
 * whenever an entry is added. DataCollector is a fluent builder whose Commit hands the instance to
 * a background loop, which schedules each submission. InitDataDataCollector should run first,
 * because submissions read the server choice, product id and version it stores; until then the WAF
 * path is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using Syromex.AppFramework.Collect;
using Syromex.WSDATA;
using System.IO;
using System.Reflection;
using Syromex.CBS;
using ZALRELIN.Common;
using Syromex.AppFramework.Foundation;

namespace ZALRELIN.UI.DataCollectUtil
{
    /// <summary>
    /// Bit values combine: Default is Trace | Error = 1 + 16 = 17, and All is the sum of every
    /// level, 31.
    /// </summary>
    [Flags]
    public enum CollectLogLevel
    {
        None = 0,
        Trace = 1,
        Debug = 2,
        Info = 4,
        Warn = 8,
        Error = 16,
        Default = Trace | Error,
        All = Trace | Debug | Info | Warn | Error
    }

    public class DataCollectorHelper
    {
        #region
        /// <summary>
        /// Entries are inserted at index 0, so the oldest pending entry sits at the highest index.
        /// </summary>
        static ObservableCollection<CollectWaitData> waitDataQueue = null;
        /// <summary>
        /// Defaults to WAF, so submissions made before InitDataDataCollector take the WAF branch.
        /// </summary>
        static EnumDataCollectorServer dataCollectorServer = EnumDataCollectorServer.WAF;
        /// <summary>
        /// Read only by the LitterHelper branches of SubmitDataCollector and SubmitLogFile.
        /// </summary>
        static int productID;
        static string productVersion;

        /// <summary>
        /// Raised with a null sender and null args, so subscribers get no context beyond the call
        /// itself.
        /// </summary>
        public static EventHandler OnDataCollectorInit;
        public static EventHandler OnDataCollectorUnInit;

        /// <summary>
        /// Subscribing here means every insert into the pending list can schedule a worker from the
        /// class's first use.
        /// </summary>
        static DataCollectorHelper()
        {
            waitDataQueue = new ObservableCollection<CollectWaitData>();
            waitDataQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(waitDataQueue_CollectionChanged);
        }

        /// <summary>
        /// Call before submissions start, so that workers read the new server, id and version.
        /// </summary>
        public static void InitDataDataCollector(EnumDataCollectorServer server, int id, string version)
        {
            dataCollectorServer = server;
            productID = id;
            productVersion = version;
            if (OnDataCollectorInit != null)
            {
                OnDataCollectorInit(null, null);
            }
        }

        /// <summary>
        /// Notifies subscribers, then blocks the caller for 100 ms; the pending list is neither
        /// drained nor waited on here.
        /// </summary>
        public static void UnInitDataDataCollector()
        {
            if (OnDataCollectorUnInit != null)
            {
                OnDataCollectorUnInit(null, null);
            }
            Thread.Sleep(100);
        }

        #endregion

        /// <summary>
        /// Only Add schedules work, and it queues one CollectExpData run per added entry, so
        /// several workers may scan the list at once. Other actions are ignored, as is every action
        /// off Windows.
        /// </summary>
        static void waitDataQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (OSUtils.IsWindows)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        ThreadPool.QueueUserWorkItem(CollectExpData);
                        break;
            
                }
            }
        }

        /// <summary>
        /// Walks the list from the highest index down, so the oldest entries are processed first.
        /// Each entry is built and submitted outside the lock, so slow back-end calls do not block
        /// callers inserting new entries.
        /// </summary>
        private static void CollectExpData(object obj)
        {
            try
            {
                // i is fixed when the loop steps, while other workers remove entries, so it is
                // checked against Count again under the lock.
                for (int i = waitDataQueue.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        CollectWaitData waitData;
                        lock (((ICollection)waitDataQueue).SyncRoot)
                        {
                            // Example: with three entries i starts at 2; if another worker has
                            // removed one meanwhile, Count is 2 and i == Count ends this scan.
                            if (waitDataQueue.Count == 0 || i == waitDataQueue.Count)
                                break;
                            waitData = waitDataQueue[i];
                            // Checked and marked under the lock before building and sending, so a
                            // concurrent worker skips this entry; if submission fails the entry is
                            // still removed and is not retried.
                            if (waitData == null || waitData.HasDone)
                                continue;
                            waitData.HasDone = true;
                        }
                        // Every CollectDataBase in the entry is appended into one unit named after
                        // CollectNode, then sent as a single submission.
                        WSDataUnit dataUnit = new WSDataUnit(waitData.CollectNode);
                        foreach (var data in waitData.CollectDatas)
                        {
                            CollectData(dataUnit, data);
                        }

                        SubmitDataCollector(waitData.CollectNode, dataUnit);

                        lock (((ICollection)waitDataQueue).SyncRoot)
                            waitDataQueue.Remove(waitData);
                    }
                    catch
                    { }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Builds and sends immediately on the caller's thread, bypassing the pending list, and
        /// returns the result of the WSDataUnit overload.
        /// </summary>
        public static bool SubmitDataCollector(string action, CollectDataBase item)
        {
            WSDataUnit dataUnit = new WSDataUnit(action);
            CollectData(dataUnit, item);
            return SubmitDataCollector(action, dataUnit);
        }

        /// <summary>
        /// For WAF, returns true once Collect returns without throwing; for LitterHelper, returns
        /// ProductClient's own result. Any exception, and any call off Windows, yields false.
        /// </summary>
        public static bool SubmitDataCollector(string action, WSDataUnit dataUnit)
        {
            bool res = false;
            if (OSUtils.IsWindows)
            {
                try
                { 
                    if (dataCollectorServer == EnumDataCollectorServer.WAF)
                    {
                        USExpData.Collect(action, dataUnit);
                        res = true;
                    }
                    else if (dataCollectorServer == EnumDataCollectorServer.LitterHelper)
                    {
                        res = ProductClient.CollectExpData(productID, productVersion, action, dataUnit.GetContent());
                    }

                }
                catch
                {
                }
            }
            return res;
        }


        /// <summary>
        /// Does nothing off Windows or when the file is missing.
        /// </summary>
        public static void SubmitLogFile(string filePath)
        {
            if (OSUtils.IsWindows)
            {
                if (!File.Exists(filePath))
                {
                    return;
                }
                if (dataCollectorServer == EnumDataCollectorServer.WAF)
                {
                    // For WAF the file is attached to a crash record rather than sent as collected
                    // data.
                    CrashReporter crashReporter = new CrashReporter();
                    crashReporter.AddAdditionalFile(filePath);
                    crashReporter.createRecord();

                }
                else if (dataCollectorServer == EnumDataCollectorServer.LitterHelper)
                {
                    // Looks in the process's current working directory, which can differ from the
                    // executable's folder; if CrashReport.exe is absent, nothing is sent.
                    string path = Path.Combine(Environment.CurrentDirectory, "CrashReport.exe");
                    if (File.Exists(path))
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = path;
                        // Quoting the whole LogFile pair keeps a path with spaces as one argument:
                        // id 12, version 1.0 and C:\Logs\a b.txt give PID=12 Version=1.0
                        // "LogFile=C:\Logs\a b.txt".
                        string argument = string.Format("PID={0} Version={1} \"LogFile={2}\"", productID, productVersion, filePath);
                        process.StartInfo.Arguments = argument;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.Start();
                        // Dispose releases only this Process object; the started reporter keeps
                        // running and is not awaited.
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Turns public properties into key/value entries, then appends the object's Datas pairs,
        /// so both end up in the same unit.
        /// </summary>
        private static void CollectData(WSDataUnit dataUnit, CollectDataBase collectDataBase)
        {
            PropertyInfo[] pis = collectDataBase.GetType().GetProperties();
            foreach (var item in pis)
            {
                // Each array property becomes one object array, appended even when the array is
                // null or empty. Null elements are skipped, and each element is keyed by the
                // property name.
                if (item.PropertyType.IsArray)
                {
                    var collect = dataUnit.CreateObjectArray();
                    var objV = (Array)item.GetValue(collectDataBase, null);
                    if (objV != null)
                    {
                        foreach (var subV in objV)
                        {
                            if (subV != null)
                            {
                                if (subV.GetType() == typeof(bool))
                                {
                                    // bool.ToString() gives True or False, so lowercasing and
                                    // comparing maps true to 1 and false to 0.
                                    collect.Append(item.Name, subV.ToString().ToLower() == "true" ? "1" : "0");
                                }
                                else
                                    collect.Append(item.Name, subV.ToString());
                            }
                        }
                    }
                    dataUnit.Append(collect);
                }
                else
                {
                    var v = item.GetValue(collectDataBase, null);
                    if (v != null)
                    {
                        // Only DateTime, String, Int32 and Boolean are written; properties of
                        // other types, such as Int64 or nullable types, are dropped without
                        // notice. DateTime uses the current culture's default format.
                        switch(item.PropertyType.Name)
                        {
                            case "DateTime":
                                dataUnit.Append(item.Name, v.ToString());
                                break;
                            case "String":
                            case "Int32":
                                dataUnit.Append(item.Name, v.ToString());
                                break;
                            case "Boolean":
                                dataUnit.Append(item.Name, v.ToString().ToLower() == "true" ? "1" : "0");
                                break;
                        }
                    }
                }
            }

            // Appended after the properties, each keyed by its Key's ToString.
            foreach (var item in collectDataBase.Datas)
            {
                dataUnit.Append(item.Key.ToString(), item.Value);
            }
        }

        #region UICollectDataHelper

        /// <summary>
        /// Every WAFCollectData overload ends here. Processing starts from the Add notification
        /// handled by waitDataQueue_CollectionChanged, not from this method, and the insert uses
        /// the same lock as the workers.
        /// </summary>
        public static void WAFCollectData(CollectWaitData waitData)
        {
            lock (((ICollection)waitDataQueue).SyncRoot)
                waitDataQueue.Insert(0,waitData);
        }

        public static void WAFCollectData(string action, List<CollectDataBase> collections)
        {
            CollectWaitData tmp = new CollectWaitData();
            tmp.CollectNode = action;
            tmp.CollectDatas = collections;

            WAFCollectData(tmp);
        }

        public static void WAFCollectData(string action, CollectDataBase item)
        {
            CollectWaitData tmp = new CollectWaitData();
            tmp.CollectNode = action;
            tmp.CollectDatas = new List<CollectDataBase>();
            tmp.CollectDatas.Add(item);

            WAFCollectData(tmp);
        }

        /// <summary>
        /// An entry with no data still yields a submission: an empty unit named after the action.
        /// </summary>
        public static void WAFCollectData(string action)
        {
            CollectWaitData tmp = new CollectWaitData();
            tmp.CollectNode = action;
            tmp.CollectDatas = new List<CollectDataBase>();
            WAFCollectData(tmp);
        }

        /// <summary>
        /// The enum member's name becomes the action; for example, LogLabel.Connect_Details is sent
        /// as Connect_Details.
        /// </summary>
        public static void WAFCollectData(Enum action)
        {
            CollectWaitData tmp = new CollectWaitData();
            tmp.CollectNode = action.ToString();
            tmp.CollectDatas = new List<CollectDataBase>();
            WAFCollectData(tmp);
        }

        /// <summary>
        /// Keys and values are both stored through ToString and wrapped in one CollectDataBase
        /// named after the action.
        /// </summary>
        public static void WAFCollectData(string action, IDictionary dic)
        {
            CollectDataBase collect = new CollectDataBase(action);
            foreach (DictionaryEntry item in dic)
            {
                collect.Append(item.Key.ToString(), item.Value.ToString());
            }

            WAFCollectData(action, collect);
        }

        /// <summary>
        /// Relies on Append returning the same CollectDataBase, so the call can be chained inside
        /// Add.
        /// </summary>
        public static void WAFCollectData(string action, string key, string value)
        {
            CollectWaitData tmp = new CollectWaitData();
            tmp.CollectNode = action;
            tmp.CollectDatas = new List<CollectDataBase>();
            tmp.CollectDatas.Add(new CollectDataBase(action).Append(key, value));

            WAFCollectData(tmp);
        }
        #endregion
    }

    [Flags]
    public enum EnumDataCollectorServer
    {
        WAF = 1,
        LitterHelper = 2,
    }

    [System.Reflection.Obfuscation]
    public enum LogLabel
    {
        Connect_Details
    }


    /// <summary>
    /// Fluent builder for one unit: Bulider calls append values, Commit hands the instance to a
    /// shared queue, and a background loop schedules its submission through
    /// DataCollectorHelper.SubmitDataCollector.
    /// </summary>
    public class DataCollector
    {
        /// <summary>
        /// Shared by all instances and guarded by its SyncRoot; Commit fills it and DoCollect
        /// empties it.
        /// </summary>
        static Queue<DataCollector> dataCollecters;
        /// <summary>
        /// Auto-reset, so several Set calls before the loop wakes collapse into one wake-up; this
        /// is why the loop drains the whole queue each time.
        /// </summary>
        static AutoResetEvent dataEvent;

        private string dataName;
        private WSDataUnit unit;
        private bool isCommit;

        /// <summary>
        /// The drain loop occupies a thread-pool thread for the life of the process and is started
        /// only on Windows.
        /// </summary>
        static DataCollector()
        {
            dataCollecters = new Queue<DataCollector>();
            dataEvent = new AutoResetEvent(false);
            if (OSUtils.IsWindows)
                ThreadPool.QueueUserWorkItem(state => { DoCollect(); });
        }

        public static DataCollector Generator(string dataName)
        {
            return new DataCollector(dataName);
        }

        public static DataCollector Generator(Enum dataName)
        {
            return new DataCollector(dataName);
        }

        public DataCollector(string dataName)
        {
            this.dataName = dataName;
            this.unit = new WSDataUnit(this.dataName);
        }

        public DataCollector(Enum dataName)
        {
            this.dataName = dataName.ToString();
            this.unit = new WSDataUnit(this.dataName);
        }

        /// <summary>
        /// Every Bulider overload swallows exceptions and returns this, so a failed append keeps
        /// the chain going with that value missing.
        /// </summary>
        public DataCollector Bulider(string key, string value)
        {
            try
            {
                this.unit.Append(key, value);

                return this;
            }
            catch
            {
                return this;
            }
        }

        public DataCollector Bulider(string key, DateTime value)
        {
            try
            {
                this.unit.Append(key, value.ToString());
                return this;
            }
            catch
            {
                return this;
            }
        }

        /// <summary>
        /// DateTime and other structs both use ToString; only bool gets the 1/0 mapping, so
        /// Bulider("ok", true) appends 1.
        /// </summary>
        public DataCollector Bulider<T>(string key, T value) where T: struct
        {
            try
            {
                if (typeof(DateTime) == typeof(T))
                {
                    this.unit.Append(key, value.ToString());
                }
                else if (typeof(bool) == typeof(T))
                {
                    unit.Append(key, value.ToString().ToLower() == "true" ? "1" : "0");
                }
                else
                {
                    this.unit.Append(key, value.ToString());
                }
                return this;
            }
            catch
            {
                return this;
            }
        }

        public DataCollector Bulider<T>(T item) where T : class
        {
            try
            {
                Bulid<T>(item);
                return this;
            }
            catch
            {
                return this;
            }
        }

        /// <summary>
        /// A failing item is skipped and the rest are still appended; a null list ends in the outer
        /// catch with nothing added.
        /// </summary>
        public DataCollector Bulider<T>(List<T> itemList) where T : class
        {
            try
            {
                foreach (var item in itemList)
                {
                    try
                    {
                        Bulid<T>(item);
                    }
                    catch
                    {
                    }
                }
                return this;
            }
            catch
            {
                return this;
            }
        }

        /// <summary>
        /// Later calls on the same instance see isCommit set and do nothing. Appends made after
        /// Commit may still reach the queued unit, depending on when its submission runs.
        /// </summary>
        public void Commit()
        {
            if (!isCommit)
            {
                lock (((ICollection)dataCollecters).SyncRoot)
                {
                    isCommit = true;
                    dataCollecters.Enqueue(this);
                    dataEvent.Set();
                }
            }
        }

        static void DoCollect()
        {
            // WaitOne without a timeout only returns true, so this loop never exits; it sleeps
            // until Commit signals.
            while (dataEvent.WaitOne())
            {
                try
                {
                    lock (((ICollection)dataCollecters).SyncRoot)
                    {
                        while (dataCollecters.Count > 0)
                        {
                            var data = dataCollecters.Dequeue();
                            if (data != null)
                            {
                                // Submission runs on its own work item, so back-end calls happen
                                // outside the queue lock. data is a new variable on each
                                // iteration, so each lambda sends its own collector.
                                ThreadPool.QueueUserWorkItem(state =>
                                {
                                    DataCollectorHelper.SubmitDataCollector(data.dataName, data.unit);
                                });
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Uses the same mapping as DataCollectorHelper.CollectData, with Int16 and Int64 added and
        /// no Datas pass. It reflects over the runtime type rather than T, and a failing property
        /// is skipped by itself.
        /// </summary>
        private void Bulid<T>(T objItem)
        {
            PropertyInfo[] pis = objItem.GetType().GetProperties();
            foreach (var item in pis)
            {
                try
                {
                    if (item.PropertyType.IsArray)
                    {
                        var collect = this.unit.CreateObjectArray();
                        var arrayV = (Array)item.GetValue(objItem, null);
                        if (arrayV != null)
                        {
                            foreach (var subV in arrayV)
                            {
                                if (subV != null)
                                {
                                    if (subV.GetType() == typeof(bool))
                                    {
                                        collect.Append(item.Name, subV.ToString().ToLower() == "true" ? "1" : "0");
                                    }
                                    else
                                        collect.Append(item.Name, subV.ToString());
                                }
                            }
                        }
                        this.unit.Append(collect);
                    }
                    else
                    {
                        var v = item.GetValue(objItem, null);
                        if (v == null)
                        {
                            continue;
                        }
                        switch (item.PropertyType.Name)
                        {
                            case "DateTime":
                                this.unit.Append(item.Name, v.ToString());
                                break;
                            case "String":
                            case "Int16":
                            case "Int32":
                            case "Int64":
                            case "Enum":
                                this.unit.Append(item.Name, v.ToString());
                                break;
                            case "Boolean":
                                this.unit.Append(item.Name, v.ToString().ToLower() == "true" ? "1" : "0");
                                break;
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }

}
