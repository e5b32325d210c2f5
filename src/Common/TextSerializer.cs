using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Installer.Common
{
    /// <summary>
    /// Writes each value on a line of its own as the length of its text, a comma, then the text,
    /// e.g. "36,&lt;guid&gt;" or "5,False"; TextDeserializer reads it back.
    /// </summary>
    public class TextSerializer : IDisposable
    {
        private readonly StreamWriter m_Writer;

        public TextSerializer(Stream stream)
        {
            m_Writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        public void Write(string value)
        {
            value = value ?? string.Empty;
            m_Writer.WriteLine(value.Length.ToString(CultureInfo.InvariantCulture) + "," + value);
        }

        public void Write(int value)
        {
            Write(value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(bool value)
        {
            Write(value ? "True" : "False");
        }

        public void Write(Guid value)
        {
            Write(value.ToString());
        }

        public void Write(string[] values)
        {
            Write(values.Length);
            foreach (string value in values)
                Write(value);
        }

        public void WritePath(string path)
        {
            Write(path);
        }

        public void Dispose()
        {
            m_Writer.Dispose();
        }
    }
}
