/*
 * Describes one file for the installer to place: its source path, two destination lists, what to
 * do when the target already exists, and whether to register it as an ODBC data source. It is
 * saved and loaded as a version-0 record.
 */
using Installer.Common;
using Installer.Evaluate.Destination;

namespace Installer.Modules
{
    public class InstFile
    {
        public string Source;
        public string[] Destination1 = new string[0];
        public string[] Destination2 = new string[0];
        public ErrorMode Error;
        public bool OdbcDsn;

        /// <summary>
        /// Stored as its int value, so renumbering members changes the meaning of saved settings.
        /// </summary>
        public enum ErrorMode
        {
            Replace = 0,
            Continue = 1,
        }

        public InstFile()
        {
        }

        public InstFile(string source, string[] destination1, string[] destination2, ErrorMode error, bool odbcDsn)
        {
            Source = source;
            Destination1 = destination1;
            Destination2 = destination2;
            Error = error;
            OdbcDsn = odbcDsn;
        }

        /// <summary>
        /// Expects a leading 0, then reads the fields in the same order Serialize writes them. Any
        /// other version throws, so both methods must change together.
        /// </summary>
        internal static InstFile Deserialize(TextDeserializer reader)
        {
            if (0 == reader.ReadInt32())
                return new InstFile(reader.ReadPath(), reader.ReadArrayString(), reader.ReadArrayString(), (ErrorMode)reader.ReadInt32(), reader.ReadBoolean());
            throw new System.Exception("Deserialization: Unexpected version.");
        }

        public void Serialize(TextSerializer writer)
        {
            writer.Write(0);
            writer.WritePath(Source);
            writer.Write(Destination1);
            writer.Write(Destination2);
            writer.Write((int)Error);
            writer.Write(OdbcDsn);
        }
    }
}
