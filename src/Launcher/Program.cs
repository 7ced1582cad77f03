/*
 * Entry point that keeps a single launcher window in front. A named mutex detects an earlier
 * instance; that instance's window is then restored and brought forward, and this process exits.
 * Otherwise FormMain runs on the STA thread. The class also holds static helpers for moving a
 * downloaded update tree into the application folder and for MD5 hashing of files and strings.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;

namespace Launcher
{
	internal static class Program
	{
		[DllImport("User32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("User32.dll", CharSet = CharSet.Unicode)]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);


		[STAThread]
		private static void Main()
		{
			bool createdNew = false;
			// createdNew is false when another process already owns this mutex name; if no
			// matching process is found, the launcher still starts normally.
			Mutex mutex = new Mutex(false, "Launcher At MelvaNor168", out createdNew);
			if (!createdNew)
			{
				Process instance = GetExistProcess();
				if (instance != null)
				{
					SetForeground(instance);
					Application.Exit();
					return;
				}
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMain());
		}

		/// <summary>
		/// Looks for another process with this process's name and a different ID, returning the
		/// first one that passes the check, or null.
		/// </summary>
		private static Process GetExistProcess()
		{
			Process currentProcess = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id && Assembly.GetExecutingAssembly().Location == currentProcess.MainModule.FileName)
                {
                    return process;
                }
            }
            return null;
		}

		/// <summary>
		/// Restores the window with show code 1 (normal), then activates it; a zero handle, as for
		/// a process with no main window, is skipped.
		/// </summary>
		private static void SetForeground(Process instance)
		{
			IntPtr mainWindowHandle = instance.MainWindowHandle;
			if (mainWindowHandle != IntPtr.Zero)
			{
				ShowWindowAsync(mainWindowHandle, 1);
				SetForegroundWindow(mainWindowHandle);
			}
		}

		/// <summary>
		/// Like FormMain.UpdateFile, but maps UpdateFiles\Main to the application root instead of
		/// Beauty, for example C:\App\UpdateFiles\Main\a.dll to C:\App\\a.dll. A failed move of a
		/// single file is ignored, so only directory errors produce the message and false.
		/// </summary>
		private static bool UpdateFile(string folder)
		{
			if (Directory.Exists(folder))
			{
				try
				{
					DirectoryInfo pFolder = new DirectoryInfo(folder);
					var FileList = pFolder.GetFiles();
					for (var i = 0; i < FileList.Length; i++)
					{
						var destFile = FileList[i].FullName.Replace("\\UpdateFiles\\Main", "\\");
						var parentDir = Path.GetDirectoryName(destFile);
						if (!Directory.Exists(parentDir))
						{
							Directory.CreateDirectory(parentDir);
						}

						if (File.Exists(destFile))
						{
							File.Delete(destFile);
						}
						try
						{
							File.Move(FileList[i].FullName, destFile);
						}
						catch 
						{ 
						}
					}
					DirectoryInfo[] FolderList = pFolder.GetDirectories();
					for (var f = 0; f < FolderList.Length; f++)
					{
						var ret = UpdateFile(FolderList[f].FullName);
						if (ret == false)
						{
							return false;
						}
					}
					return true;
				}
				catch
				{
					MessageBox.Show("由于本次启动软件需要更新，请确保您已经关闭所有打开的软件窗口。", "错误信息");
					return false;
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Same result as FormMain.FileMD5: upper-case hex without dashes, or the exception text on
		/// failure.
		/// </summary>
		private static string FileMD5(string path)
		{
			try
			{
				FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
				var md5Hash = md5.ComputeHash(file);
				string filemd5 = BitConverter.ToString(md5Hash);
				filemd5 = filemd5.Replace("-", "");
				file.Close();
				return filemd5;
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}


		/// <summary>
		/// Lower-case 32-digit hex MD5 of the encoded string, built the same way as FormMain.Md5.
		/// </summary>
		public static string Md5(string prestr, Encoding enc)
		{
			StringBuilder sb = new StringBuilder(32);
			byte[] hash = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(enc.GetBytes(prestr));
			for (var i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("x").PadLeft(2, '0'));
			}
			return sb.ToString();
		}

	}
}
