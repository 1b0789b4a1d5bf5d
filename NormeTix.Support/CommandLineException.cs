/*
 * An exception that carries a process exit code with its message. CommandLineProgram.Run<T> prints
 * the message and returns ReturnCode as the program's result.
 */
using System;
using System.Runtime.Serialization;

namespace NormeTix.Support
{
	[Serializable]
	public class CommandLineException : Exception
	{
        /// <summary>
        /// The exit code reported when a constructor without a returnCode argument is used.
        /// </summary>
        private int returnCode = -1;

		public CommandLineException() { }
		public CommandLineException(string message) : base(message) { }
		public CommandLineException(string message, Exception inner) : base(message, inner) { }

	    public CommandLineException(int returnCode, string message)
	        : this(message)
	    {
	        this.returnCode = returnCode;
	    }

        public CommandLineException(int returnCode, string message, Exception inner)
            : this(message, inner)
        {
            this.returnCode = returnCode;
        }

		protected CommandLineException(
		  SerializationInfo info,
		  StreamingContext context)
			: base(info, context) { }

        public int ReturnCode { get { return returnCode; } } 
	}
}
