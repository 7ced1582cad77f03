/*
 * Downloads a URL's body as UTF-8 text, logging any failure through KLoger and returning an empty
 * string instead of throwing.
 */
using System;
using System.Net;
using System.Text;

namespace Launcher.Core
{
	public static class NetHelper
	{
		/// <summary>
		/// GET 网址，返回 UTF-8 文本；失败时记录日志并返回空字符串
		/// </summary>
		public static string GetUrlSrouce(string url)
		{
			try
			{
				using (var wc = new WebClient())
				{
					wc.Encoding = Encoding.UTF8;
					return wc.DownloadString(url);
				}
			}
			catch (Exception ex)
			{
				KLoger.Instance.Error("获取网址内容失败：" + url, ex);
				return "";
			}
		}
	}
}
