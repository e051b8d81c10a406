// Plain stand-in for the product's ChatManager and ChatSession programs, which the host starts for
// each tenant (the same exe is laid out under both names). It prints the config it was given and
// stays running until it is killed.
using System;
using System.Text;
using System.Threading;

namespace ChatManager
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			Console.WriteLine("Config: " + Encoding.UTF8.GetString(Convert.FromBase64String(args[0])));
			Console.WriteLine("Host port: " + args[1] + (args.Length > 2 ? " " + args[2] : ""));
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
