/*
 * Checks that TextSerializer and TextDeserializer round-trip each kind of value the installer's
 * files use: a negative int, a string holding CR LF and a comma, a bool, a Guid, a string array
 * with an empty item, and a path with a space. Reads have to follow the order of the writes.
 */
using System;
using System.IO;
using Installer.Common;
using Xunit;

namespace Installer.Tests
{
    public class SerializerTests
    {
        [Fact]
        public void EveryKindOfValueReadsBackAsWritten()
        {
            Guid guid = Guid.NewGuid();
            MemoryStream stream = new MemoryStream();
            using (TextSerializer writer = new TextSerializer(stream))
            {
                writer.Write(-2000);
                writer.Write("two\r\nlines, and a comma");
                writer.Write(true);
                writer.Write(guid);
                writer.Write(new[] { "a", "", "c" });
                writer.WritePath(@"C:\Program Files\X");
            }

            // MemoryStream.ToArray works even after the writer has closed the stream, so the
            // written bytes are copied into a fresh stream for reading.
            using (TextDeserializer reader = new TextDeserializer(new MemoryStream(stream.ToArray())))
            {
                Assert.Equal(-2000, reader.ReadInt32());
                Assert.Equal("two\r\nlines, and a comma", reader.ReadString());
                Assert.True(reader.ReadBoolean());
                Assert.Equal(guid, reader.ReadGuid());
                Assert.Equal(new[] { "a", "", "c" }, reader.ReadArrayString());
                Assert.Equal(@"C:\Program Files\X", reader.ReadPath());
                // Once every value has been read, one more read throws EndOfStreamException;
                // Run.Record relies on this to end its read loop.
                Assert.Throws<EndOfStreamException>(() => reader.ReadString());
            }
        }
    }
}
