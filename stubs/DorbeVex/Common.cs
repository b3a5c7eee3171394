// Stand-in for the maker's common library (DorbeVex.Common, VALSAFENOnlineBackup.Common).
using System;
using System.IO;

namespace DorbeVex.Common
{
	public static class Guard
	{
		public static void AgainstNull(object value, string name)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}
	}

	public static class Resources
	{
		public static string LiveProtect_Name
		{
			get { return "LiveProtect"; }
		}
	}
}

namespace VALSAFENOnlineBackup.Common
{
	public static class ApplicationSettings
	{
		/// <summary>
		/// The running program's folder.
		/// </summary>
		public static string ApplicationFolder
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string LiveProtectIcon
		{
			get { return Path.Combine(ApplicationFolder, "LiveProtect.ico"); }
		}
	}
}
