// Stand-in for the upload agent (sosuploadagent.exe), which sends the queued files to the backup
// servers: it only appends the arguments it got to sosuploadagent.log beside it, stays alive a few
// seconds so that a running agent can be seen, then exits.
using System;
using System.IO;
using System.Threading;

namespace EvriTro.Stubs
{
	public static class UploadAgent
	{
		public static void Main(string[] args)
		{
			File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "sosuploadagent.log"), string.Join(" ", args) + Environment.NewLine);
			Thread.Sleep(5000);
		}
	}
}
