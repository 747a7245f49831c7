/*
 * Drives multipart uploads over raw sockets and checks what the page received and what the
 * progress handler reported meanwhile. Upload sends the body on a background task and polls the
 * handler under the same key until the response arrives; Finished picks the poll showing the whole
 * request counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DrameTec.FileUpload.Tests
{
	[Collection("Site")]
	public class UploadTests
	{
		private readonly Site site;

		public UploadTests(Site site)
		{
			this.site = site;
		}

		/// <summary>
		/// Posts the text field and the files (name, size) to a page under a fresh key,
		/// polling the progress handler as the browser does until the page has answered
		/// </summary>
		private (string page, List<Dictionary<string, string>> polls, int length) Upload(string page, bool streamed, params object[] files)
		{
			// The post's query string and every poll share this key, so the handler reports on
			// this upload alone.
			string key = site.NewKey();
			MemoryStream body = new MemoryStream();
			Action<string> write = s => { byte[] b = Encoding.ASCII.GetBytes(s); body.Write(b, 0, b.Length); };
			write("------XyZ\r\nContent-Disposition: form-data; name=\"Text\"\r\n\r\nsome text\r\n");
			// files alternates name and size, e.g. "a.bin", 5000, "b.txt", 12 gives File1 of 5000
			// x bytes and File2 of 12; each size must be a boxed int for the cast.
			for (int i = 0; i < files.Length; i += 2)
			{
				write("------XyZ\r\nContent-Disposition: form-data; name=\"File" + (i / 2 + 1) + "\"; filename=\"" + files[i] + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
				write(new string('x', (int) files[i + 1]) + "\r\n");
			}
			write("------XyZ--\r\n");

			Task<string> post = Task.Run(() => site.Send("POST /" + page + "?DrameTecFileUploadSessionId=" + key + " HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=----XyZ\r\n", body.ToArray(), streamed));
			List<Dictionary<string, string>> polls = new List<Dictionary<string, string>>();
			while (!post.IsCompleted)
			{
				polls.Add(site.Progress(key));
				Thread.Sleep(100);
			}
			return (post.Result, polls, (int) body.Length);
		}

		private static Dictionary<string, string> Finished((string page, List<Dictionary<string, string>> polls, int length) upload)
		{
			// Keeps the last poll whose nonzero RequestSize equals Bytes, then requires that size
			// to match the body length built in Upload.
			Dictionary<string, string> last = upload.polls.FindLast(p => p["RequestSize"] != "0" && p["Bytes"] == p["RequestSize"]);
			Assert.NotNull(last);
			Assert.Equal(upload.length.ToString(), last["RequestSize"]);
			return last;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FilesAndFieldReachThePage(bool streamed)
		{
			var upload = Upload("Default.aspx", streamed, "a.bin", 5000, "b.txt", 12);
			Assert.Contains("<li>File1: a.bin (5000 bytes)</li><li>File2: b.txt (12 bytes)</li><li>Text: some text</li>", upload.page);
			Dictionary<string, string> last = Finished(upload);
			Assert.Equal("2", last["FilesCount"]);
			// The C# literal holds two backslashes before n, matching the escaped separator in the
			// handler's script text.
			Assert.Equal("a.bin/5000\\\\nb.txt/12", last["UploadedList"]);
			Assert.DoesNotContain(upload.polls, p => p["CurrentException"] != "");
		}

		[Theory]
		[InlineData(false, "big.txt", 3000, "1000")]
		[InlineData(true, "big.txt", 3000, "1000")]
		[InlineData(false, "c.dat", 10, "-2")]
		public void RejectedFileIsCutFromTheBody(bool streamed, string name, int size, string limit)
		{
			var upload = Upload("Default.aspx", streamed, name, size, "a.bin", 5000);
			Assert.Contains("<ul id=\"received\"><li>File2: a.bin (5000 bytes)</li><li>Text: some text</li></ul>", upload.page);
			// A rejection is reported as name/size/limit, e.g. big.txt/3000/1000, and stays first
			// in UploadedList.
			string rejected = name + "/" + size + "/" + limit;
			Assert.Contains(upload.polls, p => p["CurrentException"] == rejected);
			Assert.Equal(rejected + "\\\\na.bin/5000", Finished(upload)["UploadedList"]);
		}

		[Fact]
		public void CutLeavesNothingOfTheFileBehindTheBody()
		{
			var upload = Upload("Echo.aspx", false, "big.txt", 3000);
			// The tail must be the text field straight after an empty line, so none of the file's
			// 3000 bytes remain in the body.
			Assert.EndsWith("\r\n\r\n------XyZ\r\nContent-Disposition: form-data; name=\"Text\"\r\n\r\nsome text\r\n------XyZ--\r\n", upload.page);
		}

		[Fact]
		public void UploadTheClientAbandonsEndsInAnError()
		{
			using (TcpClient client = new TcpClient("127.0.0.1", site.Port))
			{
				NetworkStream stream = client.GetStream();
				// Content-Length promises 100000 bytes but only the first delimiter is sent before
				// the send side is shut; the 10 second receive timeout keeps the test from
				// hanging.
				byte[] head = Encoding.ASCII.GetBytes("POST /Default.aspx?DrameTecFileUploadSessionId=" + site.NewKey() + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: multipart/form-data; boundary=----XyZ\r\nContent-Length: 100000\r\n\r\n------XyZ\r\n");
				stream.Write(head, 0, head.Length);
				client.Client.Shutdown(SocketShutdown.Send);
				client.ReceiveTimeout = 10000;
				Assert.StartsWith("HTTP/1.1 500 ", new StreamReader(stream).ReadToEnd());
			}
		}

		[Fact]
		public void HandlerAnswersZerosForAnUnknownKey()
		{
			Dictionary<string, string> progress = site.Progress("unknown");
			Assert.Equal("0", progress["RequestSize"]);
			Assert.Equal("0", progress["Bytes"]);
			Assert.Equal("0", progress["FilesCount"]);
			Assert.Equal("", progress["UploadedList"]);
			Assert.Equal("", progress["CurrentException"]);
		}
	}
}
