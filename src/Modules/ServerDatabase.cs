/*
 * Holds a database name plus ODBC and overwrite flags for a server database setting, and stores
 * them as a version-0 text record. Serialize writes Name, Odbc and Overwrite in the same order
 * Deserialize reads them back, so the two methods must change together.
 */
using System;
using Installer.Common;
using Installer.Properties;

namespace Installer.Modules
{
    public class ServerDatabase : ISerializable
    {
        //*****************************************************************

        internal string Name = string.Empty;

        /// <summary>
        /// Defaults to true only for an object built directly; Deserialize replaces it with the
        /// stored value.
        /// </summary>
        internal bool Overwrite = true;

        internal bool Odbc = false;

        private enum Version
        {
            V0000 = 0,
        }

        public Guid TypeId
        {
            get { return new Guid("{FD98AE82-3D4A-4815-B62F-B716D4F30C6D}"); }
        }

        public string Label
        {
            get { return @"MetaServer, Database"; }
        }

        public string Category
        {
            get { return @"Settings"; }
        }

        public ISerializable Deserialize(TextDeserializer reader)
        {
            // Any leading version other than 0 throws, and no fields are read in that case.
            if ((int)Version.V0000 == reader.ReadInt32())
            {
                return new ServerDatabase()
                {
                    Name = reader.ReadString(),
                    Odbc = reader.ReadBoolean(),
                    Overwrite = reader.ReadBoolean()
                }
                ;
            }
            throw new Exception(@"Deserialization: Unexpected version.");
        }

        public void Serialize(TextSerializer writer)
        {
            writer.Write((int)Version.V0000);
            writer.Write(Name);
            writer.Write(Odbc);
            writer.Write(Overwrite);
        }
    }
}
