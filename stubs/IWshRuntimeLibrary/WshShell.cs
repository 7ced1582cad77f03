// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which doesn't run under Mono.
// Holds only what the launcher calls; Save() writes a small text file at the shortcut's path
// naming its target, arguments and working folder.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string Arguments { get; set; }
		string Description { get; set; }
		string WorkingDirectory { get; set; }
		int WindowStyle { get; set; }
		void Save();
	}

	public class WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new WshShortcut(pathLink);
		}
	}

	internal class WshShortcut : IWshShortcut
	{
		private readonly string pathLink;

		public WshShortcut(string pathLink)
		{
			this.pathLink = pathLink;
		}

		public string TargetPath { get; set; }
		public string Arguments { get; set; }
		public string Description { get; set; }
		public string WorkingDirectory { get; set; }
		public int WindowStyle { get; set; }

		public void Save()
		{
			// Writes text, not a .lnk as WSH does; Description and WindowStyle are dropped.
			File.WriteAllText(pathLink, "TargetPath=" + TargetPath + "\nArguments=" + Arguments + "\nWorkingDirectory=" + WorkingDirectory + "\n");
		}
	}
}
