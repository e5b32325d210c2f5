using System;

namespace Installer.Common
{
    /// <summary>
    /// Anything that is written to and read from a package description or an install record.
    /// </summary>
    public interface ISerializable
    {
        Guid TypeId { get; }
        string Label { get; }
        string Category { get; }

        /// <summary>
        /// Reads a new instance from the reader; the instance it is called on only picks the type.
        /// </summary>
        ISerializable Deserialize(TextDeserializer reader);
        void Serialize(TextSerializer writer);
    }
}
