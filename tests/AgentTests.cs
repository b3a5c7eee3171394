using System.IO;
using System.Threading;
using VALSAFENOnlineBackup.Common;
using Xunit;

namespace EvriTro.Tests
{
	public class AgentTests
	{
		[Fact]
		public void UploadAgent_NamesQueuedWhileItRunsAreWrittenWhenItExitsAndANewAgentStarts()
		{
			// The agent's stand-in is put beside the tests for this test alone, so that no other test
			// sees it running.
			var folder = ApplicationSettings.ApplicationFolder;
			// The pattern also matches any file whose name begins with sosuploadagent.exe, so
			// everything copied travels with the executable.
			var agentFiles = Directory.GetFiles(Path.Combine(folder, "..", "..", "..", "..", "bin"), "sosuploadagent.exe*");
			var agentLog = Path.Combine(folder, "sosuploadagent.log");
			// Removing the log first means the two lines expected at the end can only come from
			// this run.
			File.Delete(agentLog);
			foreach (var agentFile in agentFiles)
			{
				// Overwriting lets a copy left behind by an interrupted earlier run be replaced
				// instead of making Copy throw.
				File.Copy(agentFile, Path.Combine(folder, Path.GetFileName(agentFile)), true);
			}
			try
			{
				using (var fixture = new Fixture())
				{
					var first = fixture.File("first.txt");
					var second = fixture.File("second.txt");
					fixture.Manager.Initialize();

					File.AppendAllText(first, "1");
					// WaitFor gives up silently after 15 seconds, so a stalled start shows only as
					// a failed assertion below.
					Fixture.WaitFor(() => ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning);
					File.AppendAllText(second, "2");
					Thread.Sleep(1000);

					Assert.True(ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning);
					Assert.Equal(new[] { first }, fixture.QueuedNames());

					// The second name is expected to follow the first in queue order only once the
					// first agent has finished.
					Assert.Equal(new[] { first, second }, fixture.WaitQueued(2));
					Fixture.WaitFor(() => !ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning);
					Thread.Sleep(1000);
					var arguments = "backupnow " + fixture.Login + " liveprotect";
					// Two identical lines mean two agent runs, each given backupnow, the login and
					// liveprotect.
					Assert.Equal(new[] { arguments, arguments }, File.ReadAllLines(agentLog));
				}
			}
			finally
			{
				foreach (var agentFile in agentFiles)
				{
					File.Delete(Path.Combine(folder, Path.GetFileName(agentFile)));
				}
			}
		}
	}
}
