/*
 * Reads and writes the configuration file as a one-byte version header followed by the text. A
 * missing file reads as an empty string; a file whose first byte is not the header, including an
 * empty file, throws NotSupportedException.
 */
using System;
using System.IO;

namespace Core.Configuration
{
	public static class FileConfig
	{
		private const byte CURRENT_HEADER = 0x01;

		public static string Read(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						// ReadByte returns -1 on an empty file, so an existing but empty file also
						// fails this check.
						if (fileStream.ReadByte() == CURRENT_HEADER)
						{
							using (StreamReader streamReader = new StreamReader(fileStream))
							{
								return streamReader.ReadToEnd();
							}
						}
						else
						{
							throw new NotSupportedException("Config file version is not supported.");
						}
					}
				}
			}
			catch
			{
				throw;
			}
			// Reached only when the file does not exist.
			return string.Empty;
		}

		public static void Save(string path, string xml)
		{
			try
			{
				// FileMode.Create truncates any existing file.
				using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					using (StreamWriter streamWriter = new StreamWriter(fileStream))
					{
						// The header byte goes straight to the FileStream before the StreamWriter
						// writes anything, so it always comes first.
						fileStream.WriteByte(CURRENT_HEADER);
						streamWriter.WriteLine(xml);
					}
				}
			}
			catch
			{
				throw;
			}
		}
	}
}
