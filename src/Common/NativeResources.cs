using System.IO;
using System.Reflection;

namespace Installer.Common
{
    /// <summary>
    /// Reads the Win32 resources of the running exe from its PE file, in managed code.
    /// </summary>
    public static class NativeResources
    {
        private const int RT_RCDATA = 10;

        /// <summary>
        /// The bytes of the RT_RCDATA resource with that id (first language); empty when missing.
        /// </summary>
        public static byte[] Load(int id)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(Assembly.GetEntryAssembly().Location))))
            {
                reader.BaseStream.Position = 0x3C;
                long coffHeader = reader.ReadInt32() + 4;        // after "PE\0\0"
                reader.BaseStream.Position = coffHeader + 2;
                int numberOfSections = reader.ReadUInt16();
                reader.BaseStream.Position = coffHeader + 16;
                int sizeOfOptionalHeader = reader.ReadUInt16();
                long optionalHeader = coffHeader + 20;
                long sectionTable = optionalHeader + sizeOfOptionalHeader;
                reader.BaseStream.Position = optionalHeader;
                // The data directories start at 96 (PE32, 0x10B) or 112 (PE32+, 0x20B); resources are entry 2.
                reader.BaseStream.Position = optionalHeader + (0x20B == reader.ReadUInt16() ? 112 : 96) + 2 * 8;
                uint resourceRva = reader.ReadUInt32();
                if (0 == resourceRva)
                {
                    return new byte[0];
                }

                long root = FileOffset(reader, sectionTable, numberOfSections, resourceRva);
                long type = Find(reader, root, 0, RT_RCDATA);
                long name = type < 0 ? -1 : Find(reader, root, type, id);
                long language = name < 0 ? -1 : Find(reader, root, name, -1);
                if (language < 0)
                {
                    return new byte[0];
                }
                reader.BaseStream.Position = root + language;    // IMAGE_RESOURCE_DATA_ENTRY
                uint dataRva = reader.ReadUInt32();
                int size = reader.ReadInt32();
                reader.BaseStream.Position = FileOffset(reader, sectionTable, numberOfSections, dataRva);
                return reader.ReadBytes(size);
            }
        }

        /// <summary>
        /// The offset (from the resource root) of the entry with that id in the directory, or of
        /// its first entry when id is -1; -1 when there is none.
        /// </summary>
        private static long Find(BinaryReader reader, long root, long directory, int id)
        {
            reader.BaseStream.Position = root + directory + 12;
            int count = reader.ReadUInt16() + reader.ReadUInt16();
            for (int index = 0; index < count; index++)
            {
                uint entryName = reader.ReadUInt32();
                uint offsetToData = reader.ReadUInt32();
                if (-1 == id || id == entryName)
                {
                    return offsetToData & 0x7FFFFFFF;
                }
            }
            return -1;
        }

        private static long FileOffset(BinaryReader reader, long sectionTable, int numberOfSections, uint rva)
        {
            for (int index = 0; index < numberOfSections; index++)
            {
                reader.BaseStream.Position = sectionTable + index * 40 + 8;
                uint virtualSize = reader.ReadUInt32();
                uint virtualAddress = reader.ReadUInt32();
                uint sizeOfRawData = reader.ReadUInt32();
                uint pointerToRawData = reader.ReadUInt32();
                if (virtualAddress <= rva && rva < virtualAddress + System.Math.Max(virtualSize, sizeOfRawData))
                {
                    return rva - virtualAddress + pointerToRawData;
                }
            }
            return -1;
        }
    }
}
