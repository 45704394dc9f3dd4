/*
 * Stream and text helpers: a bounded stream copy with fast paths for MemoryStream, whole-stream
 * decoding, and parsing of "name=value" lines into a case-insensitive dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garmevan.ClientDeployment
{
	public static class Extensions
	{
		/// <summary>
		/// Each child is combined onto the result so far, so with no children the parent is
		/// returned unchanged.
		/// </summary>
		public static string CombinePaths(string parent, params string[] childLevels)
		{
			string combinedPath = parent;
			foreach (string child in childLevels)
			{
				combinedPath = Path.Combine(combinedPath, child);
			}
			return combinedPath;
		}

		#region Copy

		/// <summary>
		/// A negative inputLength means the length is unknown. It is then derived from a seekable
		/// input, or left negative so the copy runs to end of stream. The output is returned for
		/// chaining.
		/// </summary>
		public static Stream CopyTo(this Stream input, Stream output, long inputLength, Action<long> onProgress = null)
		{
			#region Initial conidition checks and checking of input and output to see if an optimized copy can be used
			// GetBuffer throws UnauthorizedAccessException when the buffer is not exposed. In that
			// case the stream is treated as an ordinary stream and goes through the general path.
			MemoryStream memoryInput = input as MemoryStream;
			if (memoryInput != null)
			{
				try
				{
					memoryInput.GetBuffer();
				}
				catch (UnauthorizedAccessException)
				{
					memoryInput = null;
				}
			}
			MemoryStream memoryOutput = output as MemoryStream;
			if (memoryOutput != null)
			{
				try
				{
					memoryOutput.GetBuffer();
				}
				catch (UnauthorizedAccessException)
				{
					memoryOutput = null;
				}
			}
			long totalCopied = 0;
			long maxCopy = inputLength;
			if (input.CanSeek && maxCopy < 0)
			{
				try
				{
					maxCopy = input.Length - input.Position;
				}
				catch (Exception)
				{
					maxCopy = -1;
				}
			}
			// Nothing to copy, so neither stream is touched.
			if (maxCopy == 0)
			{
				return output;
			}
			#endregion

			const int BUFFER_SIZE = 65536;

			#region if both streams are MemoryStream type, we can quickly resize the output and copy directly to it

			if (memoryInput != null)
			{
				if (memoryOutput != null)
				{
					#region input & output are MemoryStreams, so we can just blit it
					// The output is grown first so the block copy lands inside its buffer.
					// GetBuffer is called again after the resize, since growing can replace the
					// buffer. No progress is reported on this path.
					memoryOutput.SetLength(memoryOutput.Position + maxCopy);
					Buffer.BlockCopy(memoryInput.GetBuffer(), (int)memoryInput.Position, memoryOutput.GetBuffer(), (int)memoryOutput.Position, (int)maxCopy);
					memoryInput.Position += maxCopy;
					memoryOutput.Position += maxCopy;
					totalCopied = maxCopy;
					#endregion
				}
				else
				{
					#region can't blit to the output directly, but can access the moemory input byte[] array, so do a byte-level copy
					if (output.CanSeek)
					{
						try
						{
							// Pre-sizing avoids repeated growth while writing. Streams that refuse
							// the resize simply grow as they are written.
							if (output.Position + maxCopy > output.Length)
							{
								output.SetLength(output.Position + maxCopy);
							}
						}
						catch (NotSupportedException)
						{
							//do nothing, we just won't resize the output stream, which is fine
						}
						catch (IOException)
						{
							//do nothing, we just won't resize the output stream, which is fine
						}
					}
					byte[] memoryInputBuffer = memoryInput.GetBuffer();
					int offset = (int)memoryInput.Position;
					int read;
					long remainder = maxCopy;
					// The copy runs in chunks of at most 64 KiB: 100000 bytes are written as 65536
					// and then 34464.
					while ((read = (int)Math.Min(remainder, BUFFER_SIZE)) > 0)
					{
						output.Write(memoryInputBuffer, offset, read);
						offset += read;
						remainder -= read;
						totalCopied += read;
					}
					#endregion
				}
			}
			#endregion
			else if (memoryOutput != null && maxCopy >= 0)
			{//optimize for memory output

				#region input is non-memory, output is memory, copy directly to the buffer underlying the output stream
				int offset = (int)memoryOutput.Position;
				// The output is sized for the whole copy, and input bytes are read straight into
				// its buffer at the current position.
				memoryOutput.SetLength(offset + maxCopy);
				byte[] outputBuffer = memoryOutput.GetBuffer();
				int read;
				long remainder = maxCopy;
				// The loop stops when the input ends or when the remainder reaches zero, because a
				// read of zero bytes returns 0.
				while ((read = input.Read(outputBuffer, offset, (int)Math.Min(remainder, BUFFER_SIZE))) > 0)
				{
					offset += read;
					remainder -= read;
					totalCopied += read;
					if (onProgress != null)
					{
						onProgress(totalCopied);
					}
				}
				memoryOutput.Position = offset;
				#endregion
			}
			else
			{
				#region no optimization possible, do a stream copy and the receiving stream will have to resize itself
				byte[] buffer = new byte[BUFFER_SIZE];
				int read;
				// With an unknown length, the remainder is effectively unlimited and the copy
				// stops only when Read returns 0.
				long remainder = maxCopy >= 0 ? maxCopy : long.MaxValue;
				while ((read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remainder))) > 0)
				{
					output.Write(buffer, 0, read);
					totalCopied += read;
					remainder -= read;
					if (onProgress != null)
					{
						onProgress(totalCopied);
					}
				}
				#endregion
			}
			#region return output for fluent chaining
			return output;
			#endregion
		}

		#endregion

		#region Text

		public static String ContentsAsString(this Stream input)
		{
			return ContentsAsString(input, Encoding.UTF8);
		}

		/// <summary>
		/// This needs a stream with a Length. A MemoryStream is decoded from all of its bytes
		/// regardless of Position. Other streams are rewound to 0 and then closed along with the
		/// StreamReader.
		/// </summary>
		public static String ContentsAsString(Stream input, Encoding encoding)
		{
			long length = input.Length;
			if (length == 0)
			{
				return String.Empty;
			}
			MemoryStream ms = input as MemoryStream;
			if (ms != null)
			{
				return encoding.GetString(ms.ToArray(), 0, (int)length);
			}
			input.Position = 0;
			using (StreamReader reader = new StreamReader(input, encoding))
			{
				return reader.ReadToEnd();
			}
		}

		#endregion

		#region Collections

		public static Dictionary<string, string> ToNameValueList(this string input)
		{
			Dictionary<string, string> list = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			AddNameValueList(list, SplitLines(input), false);
			return list;
		}

		/// <summary>
		/// The sequences \r\n and \n\r each count as a single break, while a repeated character
		/// does not. "a\r\nb\n\nc" gives "a", "b", "", "c", and a trailing newline adds a final
		/// empty string.
		/// </summary>
		public static List<String> SplitLines(String text)
		{
			List<String> result = new List<string>();
			if (text.Length == 0)
			{
				return result;
			}
			int lineStart = 0;
			int i = 0, length = text.Length;
			while (i < length)
			{
				if (text[i] == '\n' || text[i] == '\r')
				{
					// Always add what we've found
					result.Add(text.Substring(lineStart, i - lineStart));
					i++;
					if (i < length)
					{
						//If there are two characters (ie \r\n or \n\r, don't split on the second one, it'll result in an empty line.)
						if (text[i] == '\n' || text[i] == '\r')
						{
							// A repeated \n or \r is left in place so that it ends an empty line
							// of its own.
							if (text[i] != text[i - 1])
							{
								i++;
							}
						}
					}
					lineStart = i;
					continue;
				}
				i++;
			}
			result.Add(text.Substring(lineStart, i - lineStart));
			return result;
		}

		/// <summary>
		/// Lines without '=' are skipped. A repeated name makes Add throw, and in the
		/// case-insensitive dictionary from ToNameValueList, "Key" and "key" also clash.
		/// </summary>
		public static IDictionary AddNameValueList(IDictionary list, IEnumerable<string> lines, bool convertKeyToLower)
		{
			foreach (string nameValue in lines)
			{
				string name, value;
				if (ExtractNameAndValue(nameValue, out name, out value))
				{
					if (convertKeyToLower)
					{
						name = name.ToLowerInvariant();
					}
					list.Add(name, value);
				}
			}
			return list;
		}

		public static bool ExtractNameAndValue(string nameValue, out string name, out string value)
		{
			// The split is at the first '=', so " a = b=c " gives the name "a" and the value
			// "b=c".
			int assignmentIndex = nameValue.IndexOf('=');
			if (assignmentIndex < 0)
			{
				name = nameValue;
				value = null;
				return false;
			}
			name = nameValue.Substring(0, assignmentIndex).Trim();
			value = nameValue.Substring(assignmentIndex + 1).Trim();
			return true;
		}
		#endregion
	}
}
