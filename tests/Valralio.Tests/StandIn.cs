using System;
using System.Threading.Tasks;
using StubServer;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The stand-in servers, started once per test run. VALRALIO_SERVICE_URL is set before any
	/// test touches the library's service addresses (static fields read it once).
	/// </summary>
	public static class StandIn
	{
		static readonly Lazy<StubServers> _servers = new Lazy<StubServers>(() =>
		{
			var servers = StubServers.Start();
			Environment.SetEnvironmentVariable("VALRALIO_SERVICE_URL", servers.AccountUrl);
			return servers;
		});

		public static StubServers Servers
		{
			get { return _servers.Value; }
		}

		/// <summary>
		/// The result a callback delivers, waited for with a timeout.
		/// </summary>
		public static T Wait<T>(Action<Action<T>> start, int seconds = 20)
		{
			var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			start(value => done.TrySetResult(value));
			Assert.True(done.Task.Wait(TimeSpan.FromSeconds(seconds)), "no callback within " + seconds + " s");
			return done.Task.Result;
		}
	}

	/// <summary>
	/// Tests that use the library's process-wide state (server manager, service addresses) run one
	/// at a time.
	/// </summary>
	[CollectionDefinition("StandIn", DisableParallelization = true)]
	public class StandInCollection
	{
	}
}
