/*
 * Holds the settings file an instance reads at start and writes it as XML through XmlSerializer.
 * The static helpers either create a default file or load an existing one, change one switch and
 * write it back. Every save and edit catches and only logs its own exceptions, so a failed write
 * or an unreadable file never reaches the caller.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using NLog;

namespace GoPxLNETCommon.Model
{
	/// <summary>
	/// The app config file that an instance reads at start, serialized with XmlSerializer: the
	/// instance's AppConfig plus the auto-port and logging switches.
	/// </summary>
	public class StudioAppCfg
	{
		public const string AppCfgFile = "AppCfg.xml";

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public AppConfig AppConfig { get; set; } = new AppConfig();

		public bool AutoPort { get; set; }

		public bool Logging { get; set; }

		public void SaveAppConfig(Instance instance, string file)
		{
			// Replaces the whole AppConfig with the instance's before writing; the AutoPort and
			// Logging values already on this object are written as they are.
			AppConfig = instance.AppConfig;
			Save(file);
		}

		public static void CreateAppCfg(string file) => new StudioAppCfg().Save(file);

		public static void SetAutoPort(string file) => Edit(file, cfg => cfg.AutoPort = true);

		public static void EnableLogging(string file) => Edit(file, cfg => cfg.Logging = true);

		/// <summary>
		/// A missing or malformed file throws while it is read, before change or Save run, so the
		/// file is left as it was and only a log entry records the failure.
		/// </summary>
		private static void Edit(string file, Action<StudioAppCfg> change)
		{
			try
			{
				StudioAppCfg cfg;
				using (var reader = new StreamReader(file))
				{
					cfg = (StudioAppCfg)new XmlSerializer(typeof(StudioAppCfg)).Deserialize(reader);
				}
				change(cfg);
				cfg.Save(file);
			}
			catch (Exception e)
			{
				Logger.Error(e, $"Failed to edit app config file {file}.");
			}
		}

		private void Save(string file)
		{
			try
			{
				// Creates the containing folder first so the StreamWriter can open a file whose
				// folder does not exist yet.
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				using (var writer = new StreamWriter(file))
				{
					new XmlSerializer(typeof(StudioAppCfg)).Serialize(writer, this);
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, $"Failed to write app config file {file}.");
			}
		}
	}
}
