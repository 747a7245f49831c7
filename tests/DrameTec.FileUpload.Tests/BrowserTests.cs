/*
 * Runs one named test of the node browser suite against the shared site, passing its address in
 * SITE_URL, and passes only when node exits with 0 and its output reports one pass.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrameTec.FileUpload.Tests
{
	[Collection("Site")]
	public class BrowserTests
	{
		private readonly Site site;

		public BrowserTests(Site site)
		{
			this.site = site;
		}

		/// <summary>
		/// Runs one test of tests/browser/upload.test.js in chromium against the site
		/// </summary>
		[Theory]
		[InlineData("txt over its limit")]
		[InlineData("extension not allowed")]
		public void Browser(string name)
		{
			// The pattern is anchored with ^ and $, so only the test whose full name equals the
			// argument runs.
			ProcessStartInfo start = new ProcessStartInfo("node", "--test --test-name-pattern=\"^" + name + "$\" upload.test.js");
			start.WorkingDirectory = Path.Combine(Site.Root, "tests", "browser");
			start.EnvironmentVariables["SITE_URL"] = "http://127.0.0.1:" + site.Port;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process node = Process.Start(start))
			{
				// Standard output is read to its end before WaitForExit, so a full pipe cannot
				// stall node while this side waits.
				string output = node.StandardOutput.ReadToEnd();
				node.WaitForExit();
				Assert.True(node.ExitCode == 0, output);
				Assert.Contains("# pass 1", output);
			}
		}
	}
}
