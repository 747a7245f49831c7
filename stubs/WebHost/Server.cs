// Stand-in for the ASP.NET Development Server, the host that UploadProgressModule.PushRequestToIIS
// names beside IIS. A plain program run with mono: it serves one application at "/" from a folder
// on 127.0.0.1, one request per connection, through Mono's System.Web.
//   mono WebHost.exe <port> <folder>
// WebHost.exe must also sit in <folder>/bin, where ASP.NET loads the Host class.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Microsoft.VisualStudio.WebHost
{
	public class Server
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: mono WebHost.exe <port> <folder>");
				return 2;
			}
			int port = int.Parse(args[0]);
			string folder = Path.GetFullPath(args[1]);
			Host host = (Host) ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);
			Console.WriteLine("Serving " + folder + " on http://127.0.0.1:" + port + "/");
			host.Listen(port);
			return 0;
		}
	}

	/// <summary>
	/// Lives in the application's domain, accepts connections and hands each to ASP.NET
	/// </summary>
	public class Host : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Listen(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			while (true)
			{
				Socket socket = listener.AcceptSocket();
				ThreadPool.QueueUserWorkItem(Serve, socket);
			}
		}

		private void Serve(object state)
		{
			Socket socket = (Socket) state;
			try
			{
				Request request = Request.Read(socket, HttpRuntime.AppDomainAppPath);
				if (request == null)
					socket.Close();
				else
					HttpRuntime.ProcessRequest(request);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				socket.Close();
			}
		}
	}
}
