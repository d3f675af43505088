// Stand-in servers' command line: starts the media server and account service and serves until stopped.
using System;
using System.Threading;

namespace StubServer
{
	static class Program
	{
		/// <summary>
		/// Arguments: [mediaPort] [accountPort] (defaults 32400 and 32401; 0 picks a free port).
		/// </summary>
		static int Main(string[] args)
		{
			int mediaPort = args.Length > 0 ? int.Parse(args[0]) : 32400;
			int accountPort = args.Length > 1 ? int.Parse(args[1]) : 32401;
			using (var servers = StubServers.Start(mediaPort, accountPort))
			{
				var stopped = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
				AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
				Console.WriteLine("Media server:    " + servers.MediaUrl);
				Console.WriteLine("Account service: " + servers.AccountUrl + "  (VALRALIO_SERVICE_URL=" + servers.AccountUrl + ")");
				Console.WriteLine("Account: " + AccountService.Username + " / " + AccountService.Password + "; Ctrl+C stops.");
				stopped.WaitOne();
			}
			return 0;
		}
	}
}
