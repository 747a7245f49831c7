// Stand-in for the ASP.NET Development Server's worker request (see Server.cs). The three fields
// _contentLength, _preloadedContentLength and _preloadedContent are the ones that
// UploadProgressModule.PushRequestToIIS sets to hand the filtered body on to the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace Microsoft.VisualStudio.WebHost
{
	/// <summary>
	/// Parses one HTTP request from a socket: Read receives into a growing buffer until the blank
	/// line that ends the headers, then splits the request line, the URL and the headers. The body
	/// bytes that arrived with the headers, capped at Content-Length, become the preloaded body,
	/// and ReadEntityBody takes anything after that straight from the socket. Response status,
	/// headers and body are held until FlushResponse writes them, and the header block goes out
	/// only on the first flush. EndOfRequest flushes and then closes the connection.
	/// </summary>
	internal class Request : HttpWorkerRequest
	{
		private Socket _socket;
		private string _appPhysicalPath;
		private string _verb;
		private string _rawUrl;
		private string _path;
		private string _queryString;
		private string _version;
		private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// the request body: its whole length, and the part of it that arrived with the headers
		private int _contentLength;
		private int _preloadedContentLength;
		private byte[] _preloadedContent;

		// the response
		private int _status = 200;
		private string _statusDescription = "OK";
		private StringBuilder _responseHeaders = new StringBuilder();
		private bool _headersSent;
		private MemoryStream _responseBody = new MemoryStream();

		/// <summary>
		/// Read the request line and the headers from the connection, and what of the body came with them
		/// </summary>
		/// <returns>null when the connection closed before the headers ended</returns>
		public static Request Read(Socket socket, string appPhysicalPath)
		{
			byte[] buffer = new byte[65536];
			int length = 0;
			int headerEnd = -1;
			while (headerEnd < 0)
			{
				if (length == buffer.Length)
					Array.Resize(ref buffer, buffer.Length * 2);
				int n = socket.Receive(buffer, length, buffer.Length - length, SocketFlags.None);
				if (n <= 0)
					return null;
				length += n;
				for (int i = 3; i < length && headerEnd < 0; i++)
					if (buffer[i - 3] == 13 && buffer[i - 2] == 10 && buffer[i - 1] == 13 && buffer[i] == 10)
						headerEnd = i + 1;
			}

			Request request = new Request();
			request._socket = socket;
			request._appPhysicalPath = appPhysicalPath;
			string[] lines = Encoding.ASCII.GetString(buffer, 0, headerEnd - 4).Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string[] first = lines[0].Split(' ');
			request._verb = first[0];
			request._rawUrl = first[1];
			request._version = first.Length > 2 ? first[2] : "HTTP/1.0";
			int q = request._rawUrl.IndexOf('?');
			request._path = HttpUtility.UrlDecode(q < 0 ? request._rawUrl : request._rawUrl.Substring(0, q));
			request._queryString = q < 0 ? "" : request._rawUrl.Substring(q + 1);
			for (int i = 1; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(':');
				if (colon > 0)
					request._headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
			}

			string contentLength;
			if (request._headers.TryGetValue("Content-Length", out contentLength))
				request._contentLength = int.Parse(contentLength);
			request._preloadedContentLength = Math.Min(length - headerEnd, request._contentLength);
			request._preloadedContent = new byte[request._preloadedContentLength];
			Array.Copy(buffer, headerEnd, request._preloadedContent, 0, request._preloadedContentLength);
			return request;
		}

		public override string GetUriPath() { return _path; }
		public override string GetFilePath() { return _path; }
		public override string GetPathInfo() { return ""; }
		public override string GetQueryString() { return _queryString; }
		public override string GetRawUrl() { return _rawUrl; }
		public override string GetHttpVerbName() { return _verb; }
		public override string GetHttpVersion() { return _version; }
		public override string GetAppPath() { return "/"; }
		public override string GetAppPathTranslated() { return _appPhysicalPath; }
		public override string GetServerName() { return "127.0.0.1"; }
		public override string GetRemoteAddress() { return ((IPEndPoint) _socket.RemoteEndPoint).Address.ToString(); }
		public override int GetRemotePort() { return ((IPEndPoint) _socket.RemoteEndPoint).Port; }
		public override string GetLocalAddress() { return ((IPEndPoint) _socket.LocalEndPoint).Address.ToString(); }
		public override int GetLocalPort() { return ((IPEndPoint) _socket.LocalEndPoint).Port; }

		public override string MapPath(string virtualPath)
		{
			return Path.Combine(_appPhysicalPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		public override string GetKnownRequestHeader(int index)
		{
			return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
		}

		public override string GetUnknownRequestHeader(string name)
		{
			string value;
			return _headers.TryGetValue(name, out value) ? value : null;
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> headers = new List<string[]>();
			foreach (KeyValuePair<string, string> header in _headers)
				if (GetKnownRequestHeaderIndex(header.Key) < 0)
					headers.Add(new string[] { header.Key, header.Value });
			return headers.ToArray();
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return _preloadedContent;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return _preloadedContentLength == _contentLength;
		}

		public override int ReadEntityBody(byte[] buffer, int size)
		{
			return _socket.Receive(buffer, 0, size, SocketFlags.None);
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			_status = statusCode;
			_statusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (!_headersSent)
				_responseHeaders.Append(name + ": " + value + "\r\n");
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			_responseBody.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename))
			{
				if (length < 0)
					length = file.Length - offset;
				byte[] data = new byte[length];
				file.Seek(offset, SeekOrigin.Begin);
				file.Read(data, 0, data.Length);
				SendResponseFromMemory(data, data.Length);
			}
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			throw new NotSupportedException();
		}

		public override void FlushResponse(bool finalFlush)
		{
			if (!_headersSent)
			{
				_headersSent = true;
				string head = "HTTP/1.1 " + _status + " " + _statusDescription + "\r\n" + _responseHeaders + "Connection: close\r\n\r\n";
				_socket.Send(Encoding.ASCII.GetBytes(head));
			}
			_socket.Send(_responseBody.GetBuffer(), (int) _responseBody.Length, SocketFlags.None);
			_responseBody.SetLength(0);
		}

		public override void EndOfRequest()
		{
			FlushResponse(true);
			_socket.Shutdown(SocketShutdown.Both);
			_socket.Close();
		}
	}
}
