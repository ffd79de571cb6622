// Stand-in for the Android device the app runs on: starts the app on the Android stand-in and lets a person use its screens by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.StandIn;

static class Program
{
	const string Help = "commands: screen | tap ID|\"TEXT\" | longtap ID | type ID TEXT | check ID | item ID N | longitem ID N | tab NAME | back | "
		+ "wait MS | push key=value|key=\"TEXT\" ... | location LAT LNG | scan TEXT | navigate ID URL | notification N | quit";

	static int Main(string[] args)
	{
		var data = "appdata";
		for (int i = 0; i < args.Length - 1; i++)
			if (args[i] == "--data") data = args[i + 1];

		var app = Assembly.Load("DeliveryMobile");
		Console.WriteLine("Starting " + app.GetName().Name + ", data folder " + System.IO.Path.GetFullPath(data));
		var host = AndroidHost.Start(app, data);
		Console.WriteLine(host.Screen());
		Console.WriteLine(Help);

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0) continue;
			string Arg(int n) => parts.Length > n ? parts[n] : throw new ArgumentException(Help);
			string Rest(int n) => string.Join(" ", line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(n));
			try
			{
				switch (parts[0].ToLowerInvariant())
				{
					case "quit":
					case "exit":
						host.Stop();
						return 0;
					case "screen": break;
					case "tap": host.Tap(Rest(1)); break;
					case "longtap": host.LongTap(Rest(1)); break;
					case "type": host.Type(Arg(1), parts.Length > 2 ? parts[2] : ""); break;
					case "check": host.Check(Arg(1)); break;
					case "item": host.Item(Arg(1), int.Parse(Arg(2))); break;
					case "longitem": host.LongItem(Arg(1), int.Parse(Arg(2))); break;
					case "tab": host.Tab(Rest(1)); break;
					case "back": host.Back(); break;
					case "wait":
						Thread.Sleep(int.Parse(Arg(1)));
						host.WaitIdle();
						break;
					case "push":
						// key=value or key="value of several words"
						host.Push(Regex.Matches(line.Trim().Substring(parts[0].Length), "(\\S+?)=(?:\"([^\"]*)\"|(\\S*))")
							.ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value + m.Groups[3].Value));
						break;
					case "location":
						host.Location(double.Parse(Arg(1), CultureInfo.InvariantCulture), double.Parse(Arg(2), CultureInfo.InvariantCulture));
						break;
					case "scan": host.Scan(Rest(1)); break;
					case "navigate": host.Navigate(Arg(1), Arg(2)); break;
					case "notification": host.OpenNotification(int.Parse(Arg(1))); break;
					default:
						Console.WriteLine(Help);
						continue;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("! " + (e is TargetInvocationException t ? t.InnerException : e).Message);
			}
			Console.WriteLine(host.Screen());
			if (host.IsClosed) return 0;
		}
		host.Stop();
		return 0;
	}
}
