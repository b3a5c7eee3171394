/*
 * Starts the live-protect process. It checks the two command-line arguments and stores the login
 * and application name in static fields that other classes read. It then registers handlers that
 * log unhandled exceptions as fatal and runs the main form.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DorbeVex.Client.Library.UI;
using DorbeVex.Common;
using DorbeVex.Common.Logging;

namespace EvriTro
{
	public class Program
	{
		internal static readonly string LiveProtectAssemblyName = 
			Assembly.GetExecutingAssembly().GetName().Name;

		public static string Login;
		public static string AppName;

		[STAThread]
		private static void Main(string[] args)
		{
			// Expects exactly the login followed by the application name; any other count shows an
			// error and returns before the form is created.
			if (args.Length != 2)
			{
				VALSAFENMessageBox.Show(null,
					"Wrong parameters count. Application is terminating its work",
					"LiveProtect",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error,
					null);

				Log.Info("Wrong parameters count. Application is terminating its work");

				Application.Exit();

				return;
			}

			Application.ThreadException += Application_ThreadException;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			Login = args[0];
			// Surrounding double quotes are stripped, so an argument of "Backup" with its quotes
			// becomes Backup.
			AppName = args[1].Trim('"');

			Log.Info("Start [{0}]: Login=[{1}], AppName=[{2}]",
				              Assembly.GetExecutingAssembly().GetName(),
				              Login,
				              AppName);

			Application.Run(new FrmMain());
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Fatal((Exception) e.ExceptionObject);
		}

		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			Log.Fatal(e.Exception);
		}

		private static ILog log;

		internal static ILog Log
		{
			// The logger is created on first use, which the wrong-argument path above relies on.
			get { return log ?? (log = LogManager.GetLog(LiveProtectAssemblyName)); }
		}
	}
}
