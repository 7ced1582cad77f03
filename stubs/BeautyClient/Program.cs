// Stand-in for BeautyClient.exe, the Beauty client that the launcher starts with the day's token.
// Writes the arguments it got into args.txt beside itself and prints them.
using System;
using System.IO;

namespace BeautyClient
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			var text = string.Join(" ", args);
			File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), text);
			Console.WriteLine(text);
		}
	}
}
