/*
 * Keeps the upgrade server address and local UI version in one shared instance, loaded from and
 * saved as config.json beside the program.
 */
using System;
using System.IO;

using Newtonsoft.Json;

namespace Launcher.Core
{
	/// <summary>
	/// 软件配置，保存在程序目录下的 config.json
	/// </summary>
	public class SoftConfig
	{
		public static readonly SoftConfig Instance = new SoftConfig();

		private static readonly string FilePath = AppDomain.CurrentDomain.BaseDirectory + "\\config.json";

		/// <summary>升级服务器地址</summary>
		public string ApiUrl { get; set; }

		/// <summary>本地UI版本</summary>
		public string UIVersion { get; set; }

		public void LoadFromFile()
		{
			// PopulateObject overwrites only properties present in the file, leaving the others at
			// their current values.
			JsonConvert.PopulateObject(File.ReadAllText(FilePath), this);
		}

		public void Save()
		{
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
		}
	}
}
