// Stand-in for the PP host's SDK (MELMENEX.pp): the host's log, one file per program beside
// this assembly.
using System;
using System.IO;

namespace MELMENEX.pp.Utilities
{
	public class Utilities
	{
		public static string ProjectName
		{
			get { return Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]); }
		}

		public static void WriteLine(string text)
		{
			string logFile = Path.Combine(Path.GetDirectoryName(typeof(Utilities).Assembly.Location), ProjectName + ".log");
			File.AppendAllText(logFile, String.Format("[{0}] {1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), text, Environment.NewLine));
		}

		public static void WriteLine(Exception ex)
		{
			WriteLine(ex.ToString());
		}
	}
}
