/*
 * Appends timestamped, level-tagged lines to a per-day log file under the program folder's Logs
 * directory, with one lock on the shared Instance serializing all writers.
 */
using System;
using System.IO;

namespace Launcher.Core
{
	/// <summary>
	/// 日志：按天写入程序目录下的 Logs\yyyyMMdd.log，多线程安全
	/// </summary>
	public class KLoger
	{
		public static readonly KLoger Instance = new KLoger();

		private readonly object locker = new object();

		public void Info(string msg)
		{
			Write("INFO", msg);
		}

		public void Error(string msg, Exception ex)
		{
			Write("ERROR", msg + "\r\n" + ex);
		}

		private void Write(string level, string msg)
		{
			lock (locker)
			{
				var folder = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
				// CreateDirectory does nothing when Logs already exists, so every write can safely
				// call it.
				Directory.CreateDirectory(folder);
				File.AppendAllText(folder + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + msg + "\r\n");
			}
		}
	}
}
