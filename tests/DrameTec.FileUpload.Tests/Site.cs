using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DrameTec.FileUpload.Tests
{
	/// <summary>
	/// A copy of the example site, with the test pages beside it, served by the stand-in host as the README starts it
	/// </summary>
	public class Site : IDisposable
	{
		/// <summary>
		/// Found by walking up from the test output folder until example/Example.csproj exists. At
		/// the filesystem root, GetDirectoryName gives null and Path.Combine throws.
		/// </summary>
		public static readonly string Root = FindRoot();
		/// <summary>
		/// A fresh folder for each fixture, so that runs do not share files.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "DrameTecSite" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		private Process server;

		public Site()
		{
			string example = Path.Combine(Root, "example");
			// The host program and the site assemblies both have to be in bin.
			Directory.CreateDirectory(Path.Combine(Folder, "bin"));
			foreach (string file in Directory.GetFiles(Path.Combine(example, "bin")))
				File.Copy(file, Path.Combine(Folder, "bin", Path.GetFileName(file)));
			foreach (string name in new string[] { "web.config", "Default.aspx" })
				File.Copy(Path.Combine(example, name), Path.Combine(Folder, name));
			// Test pages are copied last. File.Copy does not overwrite, so a page named web.config
			// or Default.aspx throws.
			foreach (string file in Directory.GetFiles(Path.Combine(Root, "tests", "site")))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));

			// Port 0 lets the system choose a free port. The listener is stopped before the server
			// binds it, so another process could take the port in between.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Folder, "bin", "WebHost.exe") + " " + Port + " " + Folder) { UseShellExecute = false });
			// A SocketException means the server is not listening yet. It is retried every 200 ms
			// for up to 60 s, while any other exception fails at once.
			DateTime deadline = DateTime.Now.AddSeconds(60);
			while (true)
			{
				try
				{
					Get("/Default.aspx");
					break;
				}
				catch (SocketException)
				{
					if (DateTime.Now > deadline)
						throw;
					Thread.Sleep(200);
				}
			}
		}

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "example", "Example.csproj")))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			return dir;
		}

		public void Dispose()
		{
			// The server is stopped and waited for before the folder it serves from is deleted.
			server.Kill();
			server.WaitForExit();
			Directory.Delete(Folder, true);
		}

		/// <summary>
		/// One request on its own connection; with streamed, the body follows the headers a moment later
		/// </summary>
		/// <returns>The whole response, status line and headers included</returns>
		public string Send(string head, byte[] body, bool streamed)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", Port))
			{
				NetworkStream stream = client.GetStream();
				// The head has to end each line with CRLF but must not include the blank line,
				// which is added here together with Host and Content-Length.
				byte[] headBytes = Encoding.ASCII.GetBytes(head + "Host: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
				if (streamed)
				{
					stream.Write(headBytes, 0, headBytes.Length);
					// The pause lets the server read the headers before any body bytes arrive.
					Thread.Sleep(300);
					stream.Write(body, 0, body.Length);
				}
				else
				{
					byte[] all = new byte[headBytes.Length + body.Length];
					headBytes.CopyTo(all, 0);
					body.CopyTo(all, headBytes.Length);
					stream.Write(all, 0, all.Length);
				}
				// This read ends because the host closes the connection after the single request.
				return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
			}
		}

		public string Get(string path)
		{
			return Send("GET " + path + " HTTP/1.1\r\n", new byte[0], false);
		}

		/// <summary>
		/// The key that a page renders in its control's hidden field
		/// </summary>
		public static string KeyIn(string page)
		{
			// Gives "" when the page has no key field.
			return Regex.Match(page, "id=\"__DrameTecFileUploadKey__Progress\" value=\"(\\d+)\"").Groups[1].Value;
		}

		public string NewKey()
		{
			return KeyIn(Get("/Default.aspx"));
		}

		/// <summary>
		/// What the progress handler answers for a key, by field name
		/// </summary>
		public Dictionary<string, string> Progress(string key)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			// Picks "this.Uploaded.X = value;" lines, dropping surrounding quotes. A repeated name
			// keeps its last value.
			foreach (Match m in Regex.Matches(Get("/DrameTec.UploadProgressHandler.aspx?DrameTecFileUploadSessionId=" + key), "this\\.Uploaded\\.(\\w+) = \"?(.*?)\"?;"))
				fields[m.Groups[1].Value] = m.Groups[2].Value;
			return fields;
		}
	}

	/// <summary>
	/// One Site is shared by every class in the "Site" collection. xUnit runs those classes one
	/// after another, not in parallel.
	/// </summary>
	[CollectionDefinition("Site")]
	public class SiteCollection : ICollectionFixture<Site>
	{
	}
}
