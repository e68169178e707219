/*
 * Runs one feed plug-in end to end from the console. A container that prints its log and message
 * calls to standard output is handed to Init. The feed file named by the first argument is then
 * parsed, and its publish date, software updates, user alerts and machine dependencies are
 * printed. After that, a setting is written and read back before Stop and a closing message. Any
 * PluginException raised along the way is printed with its code turned into text.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using PluginLib;
using QuataTec;

// Plays the part of the ServiceStation container, which is not in this repo: it drives one small plug-in
// through Init, ProcessServerData, Start, a setting, Stop and a message box.
namespace Example
{
	class ConsoleContainer : IPluginContainer
	{
		/// <summary>
		/// Container callbacks this example does not print are left empty; GetProperty always
		/// answers null and Visible always answers false.
		/// </summary>
		public void EnableCheckForUpdates(Plugin piSender, bool bEnable) { }
		public string GetProperty(string sPropertyName) { return null; }
		public void PluginReady(Plugin piSender) { }
		public void SetNextActionDate(DateTime dtNextAction) { }
		public void SetTabImage(Plugin piSender, BitmapImage bmTabImage) { }
		public void SwitchPlugin(Plugin piSender, string sNewPluginPage) { }
		public bool Visible() { return false; }

		public void ErrorLog(Plugin piSender, SeverityLevel nSeverity, string sError)
		{
			Console.WriteLine("ErrorLog [{0}] {1}: {2}", piSender.Name, nSeverity, sError);
		}

		public void ShowUserMessage(Plugin piSender, string sTitle, string sMessage, UserMessageFlags nMessageFlags, SeverityLevel nSeverity)
		{
			Console.WriteLine("ShowUserMessage [{0}] {1}: {2}: {3}", piSender.Name, nSeverity, sTitle, sMessage);
		}
	}

	class FeedPlugin : Plugin
	{
		public FeedPlugin()
		{
			m_sName = "ExampleFeed";
			// Registers a single plain PluginPage; its virtual methods only return RC_SUCCESS, and
			// its Init only stores the container.
			m_apipPages = new PluginPage[] { new PluginPage() };
		}

		public override uint ProcessServerData(string sServerData)
		{
			ProcessServerDataStateCheck();

			Processor processor = new Processor();
			// The logger callback is handed over before any reading, so messages from parsing go
			// to the plug-in's own logger.
			processor.EventLoggerCallback = EventLoggerCallback;

			// The && skips ReadXmlData when the reader cannot be created, while CloseXmlReader
			// runs in either case; the lists below are printed even when reading failed.
			bool bRead = processor.CreateXmlReader(sServerData) && processor.ReadXmlData();
			processor.CloseXmlReader();

			Console.WriteLine("pubDate {0:u}", processor.PublishDate.ToUniversalTime());
			foreach (SwUpdate swUpdate in processor.SwUpdatesList)
			{
				Console.WriteLine("swupdate {0} {1} {2} priority {3} posted {4:yyyy/MM/dd}", swUpdate.DataId, swUpdate.Name, swUpdate.Version, swUpdate.Priority, swUpdate.Posted);
			}
			foreach (Alert alert in processor.AlertsList)
			{
				Console.WriteLine("user_alert {0} {1}", alert.DataId, alert.Name);
			}
			foreach (MachDepends mdDepends in processor.MachDependsList)
			{
				Console.WriteLine("machine_depends {0} {1} {2} {3} {4}", mdDepends.DataId, mdDepends.Target, mdDepends.Op, mdDepends.Data, mdDepends.GetProperPath());
			}

			return (uint) (bRead ? ReturnCode.RC_SUCCESS : ReturnCode.RC_FAILURE);
		}
	}

	static class Program
	{
		/// <summary>
		/// WPF objects such as the PluginPage created here must be built on a single-threaded
		/// apartment thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			FeedPlugin plugin = new FeedPlugin();

			try
			{
				plugin.Init(new ConsoleContainer());
				// A feed file path must be given as the first argument; without one, args[0]
				// throws IndexOutOfRangeException, which the PluginException handler below does
				// not catch.
				Console.WriteLine("ProcessServerData: {0}", plugin.ErrorCodeToString(plugin.ProcessServerData(File.ReadAllText(args[0]))));
				plugin.Start();

				string sLastFeed;
				// Stores only the file name, not the full path, and reads it straight back to show
				// the round trip.
				plugin.WriteProperty("Settings", "LastFeed", Path.GetFileName(args[0]));
				plugin.ReadProperty("Settings", "LastFeed", out sLastFeed);
				Console.WriteLine("Setting LastFeed: {0}", sLastFeed);

				plugin.Stop(ActionCode.AC_STOP);
				plugin.DisplayMessage("Example", "Feed read: " + sLastFeed, SeverityLevel.SL_INFORMATION, true);
			}
			catch (PluginException ex)
			{
				// The exception code is cast to uint because ErrorCodeToString takes the same raw
				// value that ProcessServerData returns.
				Console.WriteLine("{0} {1}", ex.Message, plugin.ErrorCodeToString((uint) ex.Code));
			}
		}
	}
}
