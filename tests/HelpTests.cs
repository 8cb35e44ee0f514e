using Xunit;

namespace MainProject.Tests
{
	public class HelpTests
	{
		[Fact]
		public void NoArgumentsAndQuestionMarkPrintNameVersionAndEveryKey()
		{
			foreach (string[] args in new[] { new string[0], new[] { "/?" } })
			{
				string output = Cli.Run(args);
				Assert.StartsWith("MainProject v1.0.0 utility by", output);
				foreach (string key in new[] { "server=", "port=", "timeout=", "wait=", "from=", "fromName=", "to=", "cc=", "ccn=", "subject=",
					"text=", "file=", "attach=", "user=", "pass=", "csv=", "csvsep=", "csvline=", "csvlen=" })
					Assert.Contains("\n" + key, "\n" + output);
			}
		}
	}
}
