// Stand-in for the storage app (SStorage.exe) that the tray's "Open" item starts: it only appends
// a line saying that it was started to SStorage.log beside it.
using System;
using System.IO;

namespace EvriTro.Stubs
{
	public static class StorageApp
	{
		public static void Main(string[] args)
		{
			// LiveProtect starts it by a path with a backslash, which Mono's BaseDirectory doesn't split.
			var folder = Path.GetDirectoryName(typeof(StorageApp).Assembly.Location.Replace('\\', '/'));
			File.AppendAllText(Path.Combine(folder, "SStorage.log"), "SStorage started " + DateTime.Now + Environment.NewLine);
		}
	}
}
