using System;
using System.IO;

namespace Minonex.Example
{
	class Program
	{
		// Reads host commands from the file given, or from standard input, and runs each.
		static void Main(string[] args)
		{
			Host host = new Host();
			TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
			string line;
			while ((line = input.ReadLine()) != null)
			{
				line = line.Trim();
				if (line == "" || line.StartsWith("#"))
					continue;
				Console.WriteLine("> " + line);
				host.Run(line);
			}
		}
	}
}
