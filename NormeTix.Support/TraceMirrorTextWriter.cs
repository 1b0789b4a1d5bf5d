/*
 * A writer that sends each character both to the wrapped writer and to Trace. The base TextWriter
 * funnels its other Write calls into this single-character overload.
 */
using System.Text;
using System.Diagnostics;
using System.IO;

namespace NormeTix.Support
{
	public class TraceMirrorTextWriter : TextWriter
	{
		private readonly TextWriter baseWriter;

		public TraceMirrorTextWriter(TextWriter baseWriter)
		{
			this.baseWriter = baseWriter;
		}

		public override Encoding Encoding
		{
			get { return baseWriter.Encoding; }
		}

		public override void Write(char value)
		{
			baseWriter.Write(value);
			Trace.Write(value);
		}
	}
}
