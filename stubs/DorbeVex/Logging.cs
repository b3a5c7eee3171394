// Stand-in for the maker's logging library (DorbeVex.Common.Logging): hands on to log4net,
// writing to <name>.log in the program's folder.
using System;
using System.IO;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using VALSAFENOnlineBackup.Common;

namespace DorbeVex.Common.Logging
{
	public interface ILog
	{
		bool IsDebugEnabled { get; }
		bool IsWarnEnabled { get; }
		void Debug(string format, params object[] args);
		void Info(string format, params object[] args);
		void Warn(string format, params object[] args);
		void Error(Exception exception);
		void Error(Exception exception, string format, params object[] args);
		void Fatal(Exception exception);
	}

	public static class LogManager
	{
		public static ILog GetLog(string name)
		{
			var repository = log4net.LogManager.GetRepository(typeof(LogManager).Assembly);
			if (!repository.Configured)
			{
				var appender = new FileAppender
				{
					File = Path.Combine(ApplicationSettings.ApplicationFolder, name + ".log"),
					Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
				};
				appender.ActivateOptions();
				BasicConfigurator.Configure(repository, appender);
			}
			return new Log(log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name));
		}
	}

	internal class Log : ILog
	{
		private readonly log4net.ILog log;

		public Log(log4net.ILog log)
		{
			this.log = log;
		}

		public bool IsDebugEnabled
		{
			get { return log.IsDebugEnabled; }
		}

		public bool IsWarnEnabled
		{
			get { return log.IsWarnEnabled; }
		}

		public void Debug(string format, params object[] args)
		{
			log.DebugFormat(format, args);
		}

		public void Info(string format, params object[] args)
		{
			log.InfoFormat(format, args);
		}

		public void Warn(string format, params object[] args)
		{
			log.WarnFormat(format, args);
		}

		public void Error(Exception exception)
		{
			log.Error(exception.Message, exception);
		}

		public void Error(Exception exception, string format, params object[] args)
		{
			log.Error(string.Format(format, args), exception);
		}

		public void Fatal(Exception exception)
		{
			log.Fatal(exception.Message, exception);
		}
	}
}
