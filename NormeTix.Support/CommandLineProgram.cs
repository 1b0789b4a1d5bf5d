/*
 * Base class for console programs. Run<T> creates the program, runs it against the process command
 * line and disposes it. It returns 0 on success, or prints a CommandLineException's message and
 * returns its code.
 */
using System;
using System.Reflection;

namespace NormeTix.Support
{
	public abstract class CommandLineProgram : Disposable
	{
		public abstract void Run(CommandLine commandLine);

		public static int Run<T>() where T : CommandLineProgram, new()
		{
			using (var instance = new T())
			{
				try
				{
					// Exceptions other than CommandLineException pass on to the caller, and the
					// using block still disposes the instance.
					instance.Run();
					return 0;
				}
				catch (CommandLineException ex)
				{
					Console.WriteLine(ex.Message);
					return ex.ReturnCode;
				}
			}
		}

		public string Executable
		{
			get
			{
				var entryAssembly = Assembly.GetEntryAssembly();
				if (entryAssembly == null)
					return null;
				// CodeBase is a file URI, and LocalPath turns it into a filesystem path.
				return new Uri(entryAssembly.CodeBase).LocalPath;
			}
		}

		public static void MirrorConsoleToTrace()
		{
			Console.SetOut(new TraceMirrorTextWriter(Console.Out));
		}

		public void Run()
		{
			Run(new CommandLine(Environment.CommandLine));
		}
	}
}
