/*
 * Tests the usage-data collection layer. WSDataUnit must build escaped, nested XML. The Collector
 * builder must produce one record and commit it once to its static queue. DataCollectorHelper must
 * queue one record per call. CollectLogger must filter by level, LogCollector must track steps and
 * keep a log file, and UploadLogFileTask must zip the app-data logs. The ProductClient calls must
 * refuse. Several checks read private static queues through reflection and compare counts before
 * and after, because those queues are shared by every test in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;
using UploadLogFileTask = DataCollector.UploadLogFileTask;
using Syromex.CBS;
using Syromex.WSDATA;
using Xunit;
using ZALRELIN.Common;
using ZALRELIN.Configuration;
using ZALRELIN.UI.DataCollectUtil;
using Collector = ZALRELIN.UI.DataCollectUtil.DataCollector;

namespace ZALRELIN.Tests
{
	public class DataCollectTests
	{
		/// <summary>
		/// Its public properties become elements of the record. The test at 690 shows strings,
		/// ints, bools and bool arrays are written, while Skipped, a double left at 0, gives no
		/// element.
		/// </summary>
		public class Usage : CollectDataBase
		{
			public Usage() : base("usage") { }
			public string Name { get; set; }
			public int Count { get; set; }
			public bool Enabled { get; set; }
			public double Skipped { get; set; }
			public bool[] Flags { get; set; }
		}

		/// <summary>
		/// Looks up a non-public field, static or instance, by its exact name and passes null as
		/// the target for static fields. If that field is renamed, GetField returns null and this
		/// call throws NullReferenceException.
		/// </summary>
		private static T Field<T>(Type type, string name, object target)
		{
			return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(target);
		}

		private static int QueuedRecords()
		{
			// The queue is static, so callers compare counts before and after an action instead of
			// expecting a fixed number.
			return Field<ICollection>(typeof(DataCollectorHelper), "waitDataQueue", null).Count;
		}

		[Fact]
		public void WSDataUnitBuildsEscapedNestedXml()
		{
			WSDataUnit unit = new WSDataUnit("record");
			// The quotes, ampersand and angle bracket must come back unchanged after XmlDocument
			// parses the output, which shows the values are escaped.
			unit.Append("text", "a<b&\"c\"");
			// CreateObjectArray gives a child object, and appending it adds an "item" element
			// under the root, so its values are read at /record/item/inner.
			WSDataObject item = unit.CreateObjectArray();
			item.Append("inner", "1<2");
			unit.Append(item);
			// One day and 30 seconds after the Unix epoch is written as 86400 + 30 = 86430 in
			// when/time, with the zone in its own element beside it.
			unit.Append("when", new DateTime(1970, 1, 2, 0, 0, 30));
			// Append returns null, not a node, for an empty element name and on an object
			// constructed without a name.
			Assert.Null(unit.Append("", "x"));
			Assert.Null(new WSDataObject().Append("x", "y"));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(unit.GetContent());
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", unit.GetContent());
			Assert.Equal("a<b&\"c\"", doc.SelectSingleNode("/record/text").InnerText);
			Assert.Equal("1<2", doc.SelectSingleNode("/record/item/inner").InnerText);
			Assert.Equal("86430", doc.SelectSingleNode("/record/when/time").InnerText);
			Assert.NotNull(doc.SelectSingleNode("/record/when/zone"));
		}

		[Fact]
		public void DataCollectorBuildsOneRecordAndCommitsItOnce()
		{
			// The Generator argument becomes the root element. Each Bulider call adds elements and
			// returns the same collector, and a CollectDataBase argument adds one element per
			// written property.
			Collector collector = Collector.Generator("Convert")
				.Bulider("file", "a.mp4")
				.Bulider("ok", true)
				.Bulider("size", 42L)
				.Bulider(new Usage { Name = "n", Count = 3, Flags = new[] { true, false } });
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Field<WSDataUnit>(typeof(Collector), "unit", collector).GetContent());
			// true is written as 1 and false as 0, so Enabled, left at its default, still appears
			// as 0.
			Assert.Equal("a.mp4|1|42|n|3|0", string.Join("|", new[] { "file", "ok", "size", "Name", "Count", "Enabled" }.Select(n => doc.SelectSingleNode("/Convert/" + n).InnerText)));
			Assert.Null(doc.SelectSingleNode("/Convert/Skipped"));
			// Each bool array entry becomes its own item/Flags element in order, so { true, false
			// } reads back as "10".
			Assert.Equal("10", string.Concat(doc.SelectNodes("/Convert/item/Flags").Cast<XmlNode>().Select(n => n.InnerText)));

			Queue<Collector> queue = Field<Queue<Collector>>(typeof(Collector), "dataCollecters", null);
			int before = queue.Count;
			collector.Commit();
			// A second Commit on the same collector must not queue it again: the queue grows by
			// exactly one.
			collector.Commit();
			Assert.Equal(before + 1, queue.Count);
		}

		[Fact]
		public void DataCollectorHelperQueuesAndSubmits()
		{
			bool raised = false;
			EventHandler handler = (s, e) => raised = true;
			// The handler is attached only around the call, so raised being true shows the event
			// fires during InitDataDataCollector itself.
			DataCollectorHelper.OnDataCollectorInit += handler;
			DataCollectorHelper.InitDataDataCollector(EnumDataCollectorServer.WAF, 1, "1.0");
			DataCollectorHelper.OnDataCollectorInit -= handler;
			Assert.True(raised);

			int before = QueuedRecords();
			DataCollectorHelper.WAFCollectData("Open");
			DataCollectorHelper.WAFCollectData("Open", "key", "value");
			DataCollectorHelper.WAFCollectData("Open", new Hashtable { { "k", "v" } });
			DataCollectorHelper.WAFCollectData("Open", new Usage());
			// Each of the four overloads (name only, key and value, Hashtable, CollectDataBase)
			// queues exactly one record.
			Assert.Equal(before + 4, QueuedRecords());
			// A Hashtable entry with a null value makes the call throw instead of skipping the
			// entry.
			Assert.Throws<NullReferenceException>(() => DataCollectorHelper.WAFCollectData("Open", new Hashtable { { "k", null } }));

			// The test assumes it runs off Windows, where SubmitDataCollector returns false.
			Assert.False(OSUtils.IsWindows);
			Assert.False(DataCollectorHelper.SubmitDataCollector("Open", new Usage { Name = "n" }));
		}

		[Fact]
		public void CollectLoggerCollectsOnlyInfoAndError()
		{
			// An enabled level builds the record, so a key that is no XML name throws; a
			// disabled level returns before building it.
			Assert.Throws<XmlException>(() => LogLabel.Connect_Details.LogInfo("bad key", "x"));
			Assert.Throws<XmlException>(() => LogLabel.Connect_Details.LogError("bad key", "x"));
			Assert.False(LogLabel.Connect_Details.LogTrace("bad key", "x"));
			Assert.False(LogLabel.Connect_Details.LogDebug("bad key", "x"));
			Assert.False(LogLabel.Connect_Details.LogWarn("bad key", "x"));
			// With a valid key, an enabled level also returns false here, so only the XmlException
			// separates the enabled levels from the disabled ones.
			Assert.False(new CollectLogger("label").LogInfo("key", "on, but not sent on this OS"));
		}

		[Fact]
		public void LogCollectorRecordsStepsDataAndItsLog()
		{
			string dir = SystemTests.TempDir();
			// The log is written beside this path under the name collect_*.log, as the lookup at
			// 754 shows.
			LogCollector collector = new LogCollector(Path.Combine(dir, "collect.txt"));
			collector.SetStepBegin("C1");
			collector.SetStepInfo("C1", 1, "timeout");
			collector.SetStepEnd("C1");
			collector.SetDataValue("k", "v");
			// Setting null leaves the stored value in place, and a key never set reads back as an
			// empty string.
			collector.SetDataValue("k", null);
			Assert.Equal("v", collector.GetDataValue("k"));
			Assert.Equal("", collector.GetDataValue("missing"));

			int before = QueuedRecords();
			// Submitting queues one record. After it, the step's status and info read back under
			// the step name as "status : info".
			collector.SubmitCollectData("Done", false);
			Assert.Equal(before + 1, QueuedRecords());
			Assert.Equal("1 : timeout", collector.GetDataValue("C1"));

			// Single requires that exactly one matching log file exists in the folder.
			string log = Directory.GetFiles(dir, "collect_*.log").Single();
			Assert.Contains("Step = C1 Status = 1 Info = timeout", File.ReadAllText(log));
			collector.RemoveLogFile();
			Assert.False(File.Exists(log));
		}

		[Fact]
		public void UploadLogFileTaskZipsTheLogs()
		{
			// Uses the real app-data folder, one log at its root and one in a subfolder, plus an
			// existing zip that a successful run must remove.
			string root = BaseConfig.MyAppDataPath, sub = Path.Combine(root, "sub");
			Directory.CreateDirectory(sub);
			string[] logs = { Path.Combine(root, "a.log"), Path.Combine(sub, "b.log") };
			foreach (string log in logs)
				File.WriteAllText(log, "line");
			string old = Path.Combine(root, "old.zip");
			File.WriteAllText(old, "");
			try
			{
				Assert.Equal(TaskCompletedStatus.Successful, new UploadLogFileTask().Run(null));
				Assert.False(File.Exists(old));
				string zip = Directory.GetFiles(root, "*.zip").Single();
				using (ZipArchive archive = ZipFile.OpenRead(zip))
					Assert.Equal(new[] { "a.log", "b.log" }, archive.Entries.Select(e => e.Name).OrderBy(n => n).ToArray());
				File.Delete(zip);
			}
			finally
			{
				// Deleting the logs in finally keeps them from reaching other runs even when an
				// assert fails.
				foreach (string log in logs)
					File.Delete(log);
			}
			// With the logs and the zip gone, a second run returns Failed.
			Assert.Equal(TaskCompletedStatus.Failed, new UploadLogFileTask().Run(null));
		}

		[Fact]
		public void ProductClientStandInRefuses()
		{
			// Every call refuses, returning false or -1, and EnableDataCollect still reads false
			// after being set to true.
			Assert.False(ProductClient.Init(1, "1.0"));
			Assert.False(ProductClient.Start());
			Assert.False(ProductClient.RegCheck("user@example.com"));
			Assert.False(ProductClient.LocalRegister("user@example.com", "code"));
			Assert.Equal(-1, ProductClient.GetUsableCount(1, "user@example.com"));
			ProductClient.EnableDataCollect = true;
			Assert.False(ProductClient.EnableDataCollect);
			Assert.False(ProductClient.CollectExpData("Open", new WSDataUnit("Open"), 0));
			Assert.Equal(-1, ProductClient.InitCrashModule(1, "1.0", "", "", ""));
		}
	}
}
