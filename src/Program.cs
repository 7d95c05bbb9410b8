/*
 * Runs the overlay as one instance per session: a named mutex decides whether this process shows
 * the Tablet form or hands off to a running one. Command-line flags choose removing the startup
 * entry, a hidden background start, or demo mode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
	internal const string ProductName = "JumpGuide Game Overlay";

	[STAThread]
	private static void Main(string[] args)
	{
		WindowsStartup windowsStartup = new WindowsStartup(Application.ExecutablePath, WindowsStartup.RunKey);
		// This exits before the mutex is taken, so it works even while another instance runs.
		if (Array.IndexOf(args, "--remove-startup") >= 0)
		{
			windowsStartup.SetEnabled(enabled: false);
			return;
		}
		bool background = Array.IndexOf(args, "--background") >= 0;
		bool createdNew;
		bool restartRequested = false;
		using (new Mutex(initiallyOwned: true, "Local\\SCGPS-Tablet", out createdNew))
		{
			// A foreground second launch asks the running instance to open its tablet, trying the
			// product title, then "SC GPS".
			if (!createdNew)
			{
				if (background)
				{
					return;
				}
				IntPtr window = Native.FindWindow(null, ProductName);
				if (window == IntPtr.Zero)
				{
					window = Native.FindWindow(null, "SC GPS");
				}
				if (window != IntPtr.Zero)
				{
					Native.PostMessage(window, Native.OpenTabletMessage, IntPtr.Zero, IntPtr.Zero);
				}
				return;
			}
			Native.SetProcessDpiAwarenessContext((IntPtr)(-4));
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			using (Tablet tablet = new Tablet(Array.IndexOf(args, "--demo") >= 0, windowsStartup))
			{
				if (!background)
				{
					Application.Run(tablet);
				}
				else
				{
					using (ApplicationContext context = new ApplicationContext())
					{
						tablet.FormClosed += delegate
						{
							context.ExitThread();
						};
						EventHandler idle = null;
						// The handler unsubscribes itself, so StartInBackground runs once, after
						// the message loop has started.
						idle = delegate
						{
							Application.Idle -= idle;
							tablet.StartInBackground();
						};
						Application.Idle += idle;
						Application.Run(context);
					}
				}
				restartRequested = tablet.RestartRequested;
			}
		}
		// This runs after the tablet and mutex are disposed, so the new process can own the mutex.
		if (restartRequested)
		{
			try
			{
				Process.Start(new ProcessStartInfo(Application.ExecutablePath)
				{
					UseShellExecute = false
				});
			}
			catch (Win32Exception)
			{
				MessageBox.Show("Open JumpGuide Game Overlay from Start to use the new data.", ProductName);
			}
		}
	}
}
