/*
 * Tests for command-line parsing and the CommandLineProgram runner: how a command line splits into
 * executable, arguments, switches and properties, which exit code Run<T> returns, and how console
 * output is mirrored to trace listeners.
 */
using System;
using System.Diagnostics;
using System.IO;
using NormeTix.Support;
using Xunit;

namespace NormeTix.Tests
{
    public class SupportCommandLineTests
    {
        class FailingProgram : CommandLineProgram
        {
            public override void Run(CommandLine commandLine)
            {
                throw new CommandLineException(7, "Bad switch");
            }
        }

        class PassingProgram : CommandLineProgram
        {
            public static CommandLine Seen;

            public override void Run(CommandLine commandLine)
            {
                Seen = commandLine;
            }
        }

        [Fact]
        public void CommandLineSortsArgumentsSwitchesAndProperties()
        {
            // Words starting with / become switches, /key=value become properties with quotes
            // removed, and the rest after the executable are arguments, in order.
            var commandLine = new CommandLine("prog.exe /console /port=14 \"two words\" /name=\"a b\" plain");

            Assert.Equal("prog.exe", commandLine.Executable);
            Assert.Equal(new[] { "two words", "plain" }, commandLine.Arguments);
            Assert.Equal(new[] { "console" }, commandLine.Switches);
            // Property names ignore case, and a later duplicate overrides an earlier one.
            Assert.Equal("14", commandLine.Properties["PORT"]);
            Assert.Equal("a b", commandLine.Properties["name"]);
            Assert.Equal("2", new CommandLine("prog.exe /port=1 /PORT=2").Properties["port"]);
            // IsSet ignores case and a leading slash, and needs at least one name.
            Assert.True(commandLine.IsSet("/Console"));
            Assert.False(commandLine.IsSet("config"));
            Assert.Throws<ArgumentNullException>(() => commandLine.IsSet());
            // GetInvalidSwitches returns the switches present that are not in the allowed list,
            // compared without case.
            Assert.Equal(new[] { "console" }, commandLine.GetInvalidSwitches("config"));
            Assert.Empty(commandLine.GetInvalidSwitches("CONSOLE"));
        }

        [Fact]
        public void RunReturnsZeroOrTheCommandLineExceptionsCode()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // Run<T> catches a CommandLineException, writes its message to the console and
                // returns its code; a normal return gives 0.
                Assert.Equal(7, CommandLineProgram.Run<FailingProgram>());
                Assert.Equal(0, CommandLineProgram.Run<PassingProgram>());
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Bad switch", output.ToString());
            Assert.NotNull(PassingProgram.Seen.Executable);
            // Without an explicit code a CommandLineException carries -1.
            Assert.Equal(-1, new CommandLineException("default").ReturnCode);
        }

        [Fact]
        public void MirrorConsoleToTraceWritesToBoth()
        {
            var console = new StringWriter();
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            var previous = Console.Out;
            Trace.Listeners.Add(listener);
            Console.SetOut(console);
            try
            {
                // After MirrorConsoleToTrace, console writes go both to the current Console.Out
                // and to Trace, each getting exactly the written text.
                CommandLineProgram.MirrorConsoleToTrace();
                Console.Write("mirrored");
                listener.Flush();
            }
            finally
            {
                Console.SetOut(previous);
                Trace.Listeners.Remove(listener);
            }
            Assert.Equal("mirrored", console.ToString());
            Assert.Equal("mirrored", trace.ToString());
        }
    }
}
