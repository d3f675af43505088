// The short host example: starts the app as the console shell would and prints each page and dialog it shows.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using DalriDor;
using IdentityMine.Xbox.Presentation;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var exited = new ManualResetEvent(false);
			Application.Current.Exit += (s, e) => exited.Set();

			Deployment.Current.Dispatcher.Invoke(() =>
			{
				var app = new MainViewModel();
				app.PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == "Content")
						Print("page", app.Content);
					else if (e.PropertyName == "DialogContent")
						Print("dialog", app.DialogContent);
				};
				app.Start(new ApplicationStartupInfo { LaunchArguments = args.Length > 0 ? args[0] : null });
			});

			// Runs until the app shuts down or standard input closes.
			new Thread(() => { while (Console.In.ReadLine() != null) { } exited.Set(); }) { IsBackground = true }.Start();
			exited.WaitOne();
		}

		static void Print(string kind, object content)
		{
			if (content == null)
				return;
			var title = content.GetType().GetProperty("Title", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
				?? content.GetType().GetProperty("Title");
			Console.WriteLine("{0}: {1} \"{2}\"", kind, content.GetType().Name, title != null ? title.GetValue(content) : null);
		}
	}
}
