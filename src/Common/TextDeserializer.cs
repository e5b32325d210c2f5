/*
 * Parses the length-prefixed text that TextSerializer writes: decimal length digits up to a comma,
 * then exactly that many characters, then an optional line break. Every typed reader converts one
 * such string, so values must be read in the same order and with the same types as they were
 * written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Installer.Common
{
    /// <summary>
    /// Reads the values that TextSerializer writes; a text may hold line breaks of its own, as
    /// its length says where it ends.
    /// </summary>
    public class TextDeserializer : IDisposable
    {
        private readonly StreamReader m_Reader;

        public TextDeserializer(Stream stream)
        {
            // No BOM is written, but one found at the start is honoured.
            m_Reader = new StreamReader(stream, new UTF8Encoding(false), true);
        }

        public string ReadString()
        {
            StringBuilder length = new StringBuilder();
            int c;
            while (',' != (c = m_Reader.Read()))
            {
                if (-1 == c)
                    throw new EndOfStreamException("Deserialization: Unexpected end of data.");
                length.Append((char)c);
            }

            // The length counts UTF-16 characters, as string.Length does on the writing side; for
            // example, "5,False" yields "False". Empty digits make int.Parse throw.
            char[] text = new char[int.Parse(length.ToString(), CultureInfo.InvariantCulture)];
            // Read may return fewer characters than asked for, so this loops until the count is
            // filled.
            for (int read = 0, count; read < text.Length; read += count)
                if (0 == (count = m_Reader.Read(text, read, text.Length - read)))
                    throw new EndOfStreamException("Deserialization: Unexpected end of data.");

            // The line break that ends the value.
            if ('\r' == m_Reader.Peek())
                m_Reader.Read();
            // Checked after the '\r', so both a "\r\n" and a lone "\n" ending are consumed.
            if ('\n' == m_Reader.Peek())
                m_Reader.Read();
            return new string(text);
        }

        public int ReadInt32()
        {
            return int.Parse(ReadString(), CultureInfo.InvariantCulture);
        }

        public bool ReadBoolean()
        {
            return bool.Parse(ReadString());
        }

        public Guid ReadGuid()
        {
            return new Guid(ReadString());
        }

        public string ReadPath()
        {
            return ReadString();
        }

        public string[] ReadArrayString()
        {
            // The element count comes first, then that many strings.
            string[] values = new string[ReadInt32()];
            for (int i = 0; i < values.Length; ++i)
                values[i] = ReadString();
            return values;
        }

        public void Dispose()
        {
            m_Reader.Dispose();
        }
    }
}
