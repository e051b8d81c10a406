using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// Clicks and types into the host's window on the X display with xdotool, as a user would. The
	/// grid's six button columns come first, 100 pixels wide after the row headers; rows are 22 high.
	/// </summary>
	public static class Window
	{
		private static readonly string[] Columns = { "Chat", "Session", "Start", "Stop", "Debug", "Restart", "TenantId" };

		public static string Xdotool(string args, string program = "xdotool")
		{
			var xdotool = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string output = xdotool.StandardOutput.ReadToEnd();
			xdotool.WaitForExit();
			return output.Trim();
		}

		/// <summary>The window with this title, or "" when there is none.</summary>
		public static string Find(string title) => Xdotool($"search --name ^{title}$").Split('\n')[0];

		public static void Click(int x, int y, string repeat = "") => Xdotool($"mousemove --window {Find("ObsalinHost")} {x} {y} click {repeat}1 sleep 0.6");

		public static void ClickCell(string column, int row, string repeat = "") => Click(92 + 100 * Array.IndexOf(Columns, column), 66 + 22 * row, repeat);

		/// <summary>Replaces the search box's text (xdotool's type takes every word after it as text).</summary>
		public static void Search(string text)
		{
			Xdotool($"mousemove --window {Find("ObsalinHost")} 155 15 click 1 key --repeat 5 BackSpace type \"{text}\"");
			Thread.Sleep(600);
		}

		/// <summary>
		/// The process box's lines as "tenant program state", sorted: copied with Ctrl+A Ctrl+C and read
		/// with xclip. After a message box the box takes the keys only once the search box was clicked, and
		/// the click must land on the first line (one under the last line leaves nothing to copy).
		/// </summary>
		public static string[] ProcessBox()
		{
			string window = Find("ObsalinHost");
			Xdotool($"mousemove --window {window} 155 15 click 1 mousemove --window {window} 300 428 click 1 sleep 0.3 key ctrl+a ctrl+c sleep 0.3");
			return Regex.Replace(Xdotool("-o -selection clipboard", "xclip"), @" - .* : (\w+) pid \d+", " $1").Split('\n').OrderBy(x => x).ToArray();
		}

		/// <summary>Waits for the message box with this title and presses its button.</summary>
		public static bool MessageBoxShown(string title)
		{
			bool shown = HostFixture.WaitFor(() => Find(title) != "", 10);
			Xdotool($"key --window {Find(title)} Return sleep 0.6");
			return shown;
		}

		[DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
		[DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent message);
		[DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

		[StructLayout(LayoutKind.Sequential)]
		private struct XClientMessageEvent
		{
			public int type; public IntPtr serial; public bool send_event; public IntPtr display; public IntPtr window;
			public IntPtr message_type; public int format; public IntPtr data0, data1, data2, data3, data4;
		}

		/// <summary>Asks the window to close, as a window manager's close button does (there is none on Xvfb).</summary>
		public static void Close(string window)
		{
			IntPtr display = XOpenDisplay(null);
			var message = new XClientMessageEvent
			{
				type = 33, display = display, window = (IntPtr)long.Parse(window), format = 32,
				message_type = XInternAtom(display, "WM_PROTOCOLS", false), data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
			};
			XSendEvent(display, message.window, false, IntPtr.Zero, ref message);
			XCloseDisplay(display);
		}
	}

	/// <summary>Rows 0, 1 and 2 are the data file's tenants 101 Kedai Amara, 102 Toko Budi and 103 Warung Citra (expired).</summary>
	public class WindowTests : IClassFixture<HostFixture>
	{
		private readonly HostFixture host;

		public WindowTests(HostFixture host) => this.host = host;

		[Fact]
		public void StopAndStart_StopTwice_ChatSessionAndDoubleClickOfAStoppedTenant()
		{
			string[] amara = { "101 ChatManager running", "101 ChatSession running" }, budi = { "102 ChatManager running", "102 ChatSession running" };
			Assert.Equal(amara.Concat(budi), Window.ProcessBox());
			int started = host.Count("Running tenant 101");
			Window.ClickCell("Stop", 0);
			Assert.True(HostFixture.WaitFor(() => host.Running("ChatManager/Bin") == 1 && host.Running("ChatSession/Bin") == 1, 10), host.Log);
			Assert.True(HostFixture.WaitFor(() => Window.ProcessBox().SequenceEqual(budi), 3), string.Join("\n", Window.ProcessBox()));
			Window.ClickCell("Stop", 0);
			Assert.True(HostFixture.WaitFor(() => host.Count("Kedai Amara Already Stopped") == 2, 10), host.Log);
			Window.ClickCell("Chat", 0);
			Assert.True(Window.MessageBoxShown("ChatManager"));
			Window.ClickCell("Session", 0);
			Assert.True(Window.MessageBoxShown("ChatSession"));
			Window.ClickCell("TenantId", 0, "--repeat 2 --delay 80 ");
			Assert.True(Window.MessageBoxShown("ChatManager"));
			Window.ClickCell("Start", 0);
			Assert.True(HostFixture.WaitFor(() => host.Running("ChatManager/Bin") == 2 && host.Running("ChatSession/Bin") == 2, 10), host.Log);
			Assert.True(HostFixture.WaitFor(() => Window.ProcessBox().SequenceEqual(amara.Concat(budi)), 3), string.Join("\n", Window.ProcessBox()));
			Assert.Equal(started + 1, host.Count("Running tenant 101"));
		}

		[Fact]
		public void DebugStartsWithTheDebugArgument_RestartStartsWithout()
		{
			Window.ClickCell("Debug", 1);
			Assert.True(HostFixture.WaitFor(() => host.Running("Bin/Obsalin") == 4 && host.Processes("debug").Count == 2, 10), host.Log);
			int started = host.Count("Running tenant 102");
			Window.ClickCell("Restart", 1);
			Assert.True(HostFixture.WaitFor(() => host.Count("Running tenant 102") == started + 1 && host.Running("Bin/Obsalin") == 4, 10), host.Log);
			Assert.Empty(host.Processes("debug"));
		}

		[Fact]
		public void Search_ByTenantId_NoMatchShowsNoRow_EmptyShowsAll()
		{
			Window.Search("103");
			Window.ClickCell("Stop", 0);
			Assert.True(HostFixture.WaitFor(() => host.Count("Warung Citra Already Stopped") == 2, 10), host.Log);
			int stopLines = host.Count("Stopp");
			Window.Search("zzz");
			Window.ClickCell("Stop", 0);
			Window.Search("");
			Window.ClickCell("Stop", 2);
			Assert.True(HostFixture.WaitFor(() => host.Count("Warung Citra Already Stopped") == 4, 10), host.Log);
			Assert.Equal(stopLines + 2, host.Count("Stopp"));
		}
	}

	public class RestartTests
	{
		[Fact]
		public void RestartButton_StartsANewHostAndEndsThisOne_ClosingTheWindowEndsTheNewOne()
		{
			using (var host = new HostFixture())
			{
				Window.Click(358, 16);
				Assert.True(host.host.WaitForExit(10000), host.Log);
				Assert.True(HostFixture.WaitFor(() => host.Count("RabbitMQ Connected") == 2, 30), host.Log);
				Assert.Single(host.Processes("ObsalinHost.exe"));
				Window.Close(Window.Find("ObsalinHost"));
				Assert.True(HostFixture.WaitFor(() => host.Processes("ObsalinHost.exe").Count == 0, 30), host.Log);
			}
		}
	}
}
