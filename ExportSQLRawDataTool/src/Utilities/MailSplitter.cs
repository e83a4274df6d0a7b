using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BradaTro.Utilities.MailSplit
{
	/// <summary>
	/// Reads a message's header block, up to the first empty line, from the stream's current
	/// position; the body is not read. Closing leaves the message stream open.
	/// </summary>
	public class MailSplitter
	{
		Stream messageStream;

		public MailSplitter(Stream stream)
		{
			messageStream = stream;
			List<string> lines = new List<string>();
			string line;
			while ((line = ReadLine()) != null && line.Length > 0)
			{
				lines.Add(line);
			}
			Headers = string.Join("\r\n", lines);
		}

		/// <summary>
		/// The header lines, separated by CRLF, each byte read as one character.
		/// </summary>
		public string Headers { get; private set; }

		public void Close()
		{
			messageStream = null;
		}

		/// <summary>
		/// Returns the next line without its CR LF or LF end, or null at the end of the stream.
		/// </summary>
		string ReadLine()
		{
			StringBuilder sb = new StringBuilder();
			int b;
			while ((b = messageStream.ReadByte()) != -1)
			{
				if (b == '\n')
				{
					if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
					{
						sb.Length--;
					}
					return sb.ToString();
				}
				sb.Append((char)b);
			}
			return sb.Length > 0 ? sb.ToString() : null;
		}
	}
}
