/*
 * Buffers console output in a shared blocking queue that one long-running background task drains,
 * writing each entry in the order it was added. The static constructor creates the queue and
 * starts the worker before any Write or WriteLine call can enqueue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace IxviDor.QueryProxy
{
    public static class ConsoleLogger
    {
        static readonly BlockingCollection<string> logQueue;

        static ConsoleLogger()
        {
            logQueue = new BlockingCollection<string>();
            Task.Factory.StartNew(Worker, TaskCreationOptions.LongRunning);
        }

        public static void WriteLine(string str, params object[] args)
        {
            Enqueue(str, true, args);
        }

        public static void Write(string str, params object[] args)
        {
            Enqueue(str, false, args);
        }

        static void Enqueue(string str, bool newLine, params object[] args)
        {
            // Null or empty text is dropped and never reaches the queue.
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    var line = str;
                    if (args != null && args.Length > 0) line = string.Format(str, args);
                    if (newLine) line += Environment.NewLine;
                    Enqueue(line);
                }
                catch
                {
                    // If formatting throws, for example "{1}" with one argument, the raw
                    // unformatted text is queued instead.
                    if (newLine) str += Environment.NewLine;
                    Enqueue(str);
                }
            }
        }

        static void Enqueue(string str)
        {
            logQueue.Add(str);
        }

        static void Worker()
        {
            foreach (var line in logQueue.GetConsumingEnumerable())
            {
                Console.Write(line);
            }
        }
    }
}
