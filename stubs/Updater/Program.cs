// Plain stand-in for ObsalinUpdater.exe: given (exe, zip, folder) it extracts the zip over the
// folder and starts the exe (a bare name is looked up in the folder) when it is there.
using System;
using System.Diagnostics;
using System.IO;
using BravoLin.Models.WebsocketChatSession;

namespace Updater
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			string exe = Path.Combine(args[2], args[0]);
			ZipFileHelper.ExtractOverwrite(args[1], args[2]);
			Console.WriteLine($"Extracted {args[1]} into {args[2]}");
			if (File.Exists(exe))
				Process.Start(exe);
		}
	}
}
