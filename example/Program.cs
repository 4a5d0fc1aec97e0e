using System;
using mg_IntegrityCheck;

namespace Example
{
	// Does the front-end's part at start-up: its own folder (where InstallFiles lands and Data is
	// kept), its roaming folder and its version.
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: dotnet run --project example -- <roaming folder> <version>");
				return 2;
			}
			
			string appFolder = AppContext.BaseDirectory;
			IntegrityCheckResult result = new IntegrityCheck(appFolder, args[0], new Version(args[1])).Start();
			
			Console.WriteLine(result._success);
			Console.WriteLine(result._log);
			return result._success ? 0 : 1;
		}
	}
}
