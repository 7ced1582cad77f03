using System.Net;

namespace Launcher.Core
{
	/// <summary>
	/// 下载升级文件用的 WebClient
	/// </summary>
	public class KWebClient : WebClient
	{
	}
}
