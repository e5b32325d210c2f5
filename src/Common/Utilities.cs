/*
 * Static installer helpers that act directly on the file system, the HKLM registry and XML files,
 * with no state of their own. They copy and delete files and folders, write and remove .lnk
 * shortcuts in the Start menu and desktop folders, record products under a fixed registry key, and
 * read where other scanning products are installed. They also edit single XML nodes in place and
 * build per-module folders under the common application data folder. Each registry or file call
 * runs with the rights of the current process, and HKLM writes need administrator rights.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace Installer.Common
{
    public static class Utilities
    {
        public static string UserName
        {
            get { return Environment.UserName; }
        }

        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        // ---------- Files and folders

        public enum CopyMode
        {
            Overwrite
        }

        /// <summary>
        /// With createDirectory the destination's parent folder is created first; otherwise it must
        /// already exist.
        /// </summary>
        public static void CopyFile(string source, string destination, CopyMode mode, bool createDirectory = false)
        {
            if (createDirectory)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
            }
            // Overwrite is the enum's only member, so an existing destination file is replaced.
            File.Copy(source, destination, CopyMode.Overwrite == mode);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteDirectory(string path)
        {
            // A missing folder is not an error; an existing one is removed with all its contents.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        public static void DeleteFile(string fileName, bool throwOnError)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    // File.Delete refuses read-only files, so that attribute is cleared first.
                    File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
                // A missing file is never an error; other failures surface only when throwOnError
                // is set.
                if (throwOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Recurses into every subfolder, creating each one even when none of its files match
        /// searchPattern, which filters only files; existing files are overwritten.
        /// </summary>
        public static void CopyDirectory(string source, string destination, string searchPattern = null)
        {
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source, searchPattern ?? "*"))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), searchPattern);
            }
        }

        /// <summary>
        /// Copies the shared folder first, then the module's own files over it.
        /// </summary>
        public static void CopyCommonDirectory(string source, string common, string destination)
        {
            // The order matters: a file present in both folders ends up as the module's copy,
            // because the second copy overwrites the first.
            CopyDirectory(common, destination);
            CopyDirectory(source, destination);
        }

        // ---------- Shortcuts

        /// <summary>
        /// Index of the icon inside the target exe; None uses the target's default icon.
        /// </summary>
        public enum IconIndex
        {
            /// <summary>
            /// Software, App, Stop and Info are 0 to 3, the positions of the icons inside the
            /// target exe.
            /// </summary>
            Software,
            App,
            Stop,
            Info,
            None = -1
        }

        /// <summary>
        /// A name may hold "/" for a subfolder, e.g. "MetaServer/Stop".
        /// </summary>
        public static void CreateShortcuts(string name, string target, int iconIndex = -1, string arguments = "", bool runAsAdministrator = false)
        {
            // Per-user folders; a "/" in the name becomes a subfolder, which WriteShortcut
            // creates.
            foreach (string folder in ShortcutFolders(false))
            {
                WriteShortcut(Path.Combine(folder, name + ".lnk"), target, iconIndex, arguments, runAsAdministrator);
            }
        }

        /// <summary>
        /// Same as CreateShortcuts, but in the all-users Start menu and desktop folders.
        /// </summary>
        public static void CreateCommonShortcuts(string name, string target, int iconIndex = -1, string arguments = "", bool runAsAdministrator = false)
        {
            foreach (string folder in ShortcutFolders(true))
            {
                WriteShortcut(Path.Combine(folder, name + ".lnk"), target, iconIndex, arguments, runAsAdministrator);
            }
        }

        public static void DeleteShortcuts(string name)
        {
            // Tries all four folders, per-user and all-users, ignoring shortcuts that are missing
            // or can't be deleted.
            foreach (string folder in ShortcutFolders(false).Concat(ShortcutFolders(true)))
            {
                DeleteFile(Path.Combine(folder, name + ".lnk"), false);
            }
        }

        /// <summary>
        /// Two folders: a fixed subfolder of the Start menu programs folder, and the desktop.
        /// </summary>
        private static string[] ShortcutFolders(bool common)
        {
            return new string[]
            {
                Path.Combine(Environment.GetFolderPath(common ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "DorreNia"),
                Environment.GetFolderPath(common ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory)
            };
        }

        /// <summary>
        /// Writes a .lnk in the Shell Link binary format [MS-SHLLINK]: header, LinkInfo with the
        /// local path of the target, Unicode StringData, terminal ExtraData block.
        /// </summary>
        private static void WriteShortcut(string fileName, string target, int iconIndex, string arguments, bool runAsAdministrator)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory))
            {
                // Needed when the name held a subfolder, e.g. "MetaServer/Stop" under the Start
                // menu folder.
                Directory.CreateDirectory(directory);
            }
            // WORKING_DIR, COMMAND_LINE_ARGUMENTS, ICON_LOCATION; each present one sets its flag
            // HasWorkingDir (0x10), HasArguments (0x20) or HasIconLocation (0x40).
            string[] strings = { Path.GetDirectoryName(target), arguments, 0 <= iconIndex ? target : "" };
            uint flags = 0x02 | 0x80;                            // HasLinkInfo, IsUnicode
            // The flag for string i is 0x10 << i: arguments at index 1 set 0x20. With iconIndex -1
            // the icon string is empty, so no icon location is written.
            for (int index = 0; index < strings.Length; index++)
            {
                if (!string.IsNullOrEmpty(strings[index]))
                {
                    flags |= 0x10u << index;
                }
            }
            if (runAsAdministrator)
            {
                // The RunAsUser bit, which makes the shell start the target elevated.
                flags |= 0x2000;
            }
            // Null-terminated and in Encoding.Default; its byte count, not its character count,
            // drives the LinkInfo offsets below.
            byte[] localBasePath = Encoding.Default.GetBytes(target + "\0");

            // An existing shortcut of that name is replaced.
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                // ShellLinkHeader
                writer.Write(0x4C);
                // The fixed LinkCLSID that follows the 0x4C header size.
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(flags);
                writer.Write(0);                                 // FileAttributes
                writer.Write(new byte[24]);                      // CreationTime, AccessTime, WriteTime
                writer.Write(0);                                 // FileSize
                // The index is never negative here: None (-1) writes 0 and relies on the missing
                // icon-location flag.
                writer.Write(Math.Max(iconIndex, 0));
                writer.Write(1);                                 // ShowCommand SW_SHOWNORMAL
                writer.Write((short)0);                          // HotKey
                writer.Write(new byte[10]);                      // Reserved1, 2, 3

                // LinkInfo: header (0x1C), VolumeID (0x11), LocalBasePath, CommonPathSuffix ("\0")
                writer.Write(0x1C + 0x11 + localBasePath.Length + 1);
                // For a 10-character target such as "C:\A\b.exe", localBasePath is 11 bytes in a
                // single-byte code page, so LinkInfoSize is 28 + 17 + 11 + 1 = 57 and the suffix
                // sits at offset 56.
                writer.Write(0x1C);
                writer.Write(1);                                 // VolumeIDAndLocalBasePath
                writer.Write(0x1C);                              // VolumeIDOffset
                writer.Write(0x1C + 0x11);                       // LocalBasePathOffset
                writer.Write(0);                                 // CommonNetworkRelativeLinkOffset
                writer.Write(0x1C + 0x11 + localBasePath.Length); // CommonPathSuffixOffset
                writer.Write(0x11);                              // VolumeIDSize
                writer.Write(3);                                 // DriveType DRIVE_FIXED
                writer.Write(0);                                 // DriveSerialNumber
                // The 16 fixed VolumeID bytes come first, and the empty label's one null byte
                // makes VolumeIDSize 0x11.
                writer.Write(0x10);                              // VolumeLabelOffset
                writer.Write((byte)0);                           // VolumeLabel ""
                writer.Write(localBasePath);
                writer.Write((byte)0);                           // CommonPathSuffix ""

                // StringData
                foreach (string text in strings.Where(text => !string.IsNullOrEmpty(text)))
                {
                    // Each entry is a character count followed by UTF-16LE text. Entries come in
                    // flag-bit order, skipping empty strings, so they match the flags set above.
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }

                // Four zero bytes end the ExtraData section and the file.
                writer.Write(0);                                 // TerminalBlock
            }
        }

        // ---------- Registration

        /// <summary>
        /// The kind is not needed to remove the old uninstall key and shortcuts.
        /// </summary>
        public static void RemoveOldStyleUninstaller(string stringId, int kind = -1)
        {
            // False means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + stringId, false);
            DeleteShortcuts("Uninstall " + stringId);
        }

        public static void RegisterProduct(string id, string name, string stringId, string category, string version, string[] targets, string location)
        {
            using (RegistryKey pathKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DorreNia"))
            {
                // Dropping the old key first clears values left by an earlier registration of the
                // same id.
                pathKey.DeleteSubKeyTree(id, false);
                using (RegistryKey registerKey = pathKey.CreateSubKey(id))
                {
                    registerKey.SetValue("Category", category);
                    registerKey.SetValue("Name", stringId);
                    registerKey.SetValue("DisplayName", name);
                    registerKey.SetValue("InstallLocation", location);
                    registerKey.SetValue("Version", version);
                    // "A,B" and "C" are stored as "A,B;C", so the list is split on ";" and each
                    // target keeps its comma.
                    registerKey.SetValue("Targets", string.Join(";", targets));
                }
            }
        }

        /// <summary>
        /// The string value of HKLM\key; throws when the key is missing.
        /// </summary>
        public static string RegistryValue(string key, string valueName)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                if (null == registryKey)
                {
                    throw new Exception(@"Registry key HKLM\" + key + " not found.");
                }
                // Null when the value is missing.
                return (string)registryKey.GetValue(valueName);
            }
        }

        // ---------- Installed products
        //
        // HKLM\SOFTWARE\Kofax\Express        Version           full version, e.g. "3.3.0.12"
        //                                    InstallPath       bin folder
        //                                    DatabasePath      database folder
        //                                    InstallationType  "StandAlone", "Server" or "Client"
        // HKLM\SOFTWARE\Kofax\Capture        InstallPath       bin folder
        // HKLM\SOFTWARE\Kofax\TotalAgility   InstallPath       bin folder
        //
        // A product is installed when its value is present.

        public enum ExpressInstallationType
        {
            StandAlone,
            Server,
            Client
        }

        /// <summary>
        /// An empty string when the product isn't installed; the Express version and paths below
        /// come from one registry key.
        /// </summary>
        public static string ExpressVersion()
        {
            return KofaxValue("Express", "Version");
        }

        /// <summary>
        /// The first two parts of the Express version, e.g. "3.3".
        /// </summary>
        public static string ExpressVer()
        {
            string[] parts = ExpressVersion().Split('.');
            return parts.Length < 2 ? parts[0] : parts[0] + "." + parts[1];
        }

        public static ExpressInstallationType ExpressType
        {
            get
            {
                ExpressInstallationType type;
                // A missing or unrecognised value counts as StandAlone; the parse is
                // case-sensitive.
                return Enum.TryParse(KofaxValue("Express", "InstallationType"), out type) ? type : ExpressInstallationType.StandAlone;
            }
        }

        public static string ExpressBin()
        {
            return KofaxValue("Express", "InstallPath");
        }

        public static string ExpressDb()
        {
            return KofaxValue("Express", "DatabasePath");
        }

        public static string CaptureBin()
        {
            return KofaxValue("Capture", "InstallPath");
        }

        public static string TotalAgilityBin()
        {
            return KofaxValue("TotalAgility", "InstallPath");
        }

        private static string KofaxValue(string product, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Kofax\" + product))
            {
                // A missing key, a missing value or a non-string value all give "", never null.
                return (null == key ? null : key.GetValue(valueName) as string) ?? "";
            }
        }

        /// <summary>
        /// True when an application named by one of the "Product,Version" targets is installed.
        /// With exactVersion an Express target needs exactly that installed Express version.
        /// </summary>
        public static bool AnyValidTarget(string[] targets, bool exactVersion)
        {
            foreach (string target in targets)
            {
                // The appended comma ensures product[1] exists: "Capture" gives ["Capture", ""]
                // and "Express,3.3" gives ["Express", "3.3", ""]. Unknown product names are
                // skipped, and an empty array returns false.
                string[] product = (target + ",").Split(',');
                switch (product[0])
                {
                    case "Kofax Express":
                    case "Express":
                        if (exactVersion ? "" != ExpressVer() && ExpressVer() == product[1] : Modules.KxpConnectors.AnyValidTarget(new[] { target }))
                        {
                            return true;
                        }
                        break;
                    case "Kofax Capture":
                    case "Capture":
                        // Capture and Total Agility ignore any version in the target; being
                        // installed is enough.
                        if ("" != CaptureBin())
                        {
                            return true;
                        }
                        break;
                    case "Kofax Total Agility":
                    case "Total Agility":
                        if ("" != TotalAgilityBin())
                        {
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        // ---------- XML

        public static string XmlGetNodeValue(string file, string xpath, string defaultValue)
        {
            XmlDocument doc = Load(file);
            XmlNode node = doc.SelectSingleNode(xpath);
            // Only the first match is read; with no match the default is returned.
            return null == node ? defaultValue : node.InnerText;
        }

        public static void XmlSetNodeValue(string file, string xpath, string value)
        {
            XmlDocument doc = Load(file);
            // The node must exist, otherwise this throws before anything is saved.
            doc.SelectSingleNode(xpath).InnerText = value;
            doc.Save(file);
        }

        public static void XmlRemoveNode(string file, string xpath)
        {
            XmlDocument doc = Load(file);
            XmlNode node = doc.SelectSingleNode(xpath);
            if (null != node)
            {
                node.ParentNode.RemoveChild(node);
            }
            // The file is rewritten even when the node was missing.
            doc.Save(file);
        }

        /// <summary>
        /// Removes the node at relativeXpath (starting with "/") under every child element of the
        /// itemsXpath node.
        /// </summary>
        public static void XmlRemoveNode(string file, string itemsXpath, string relativeXpath)
        {
            XmlDocument doc = Load(file);
            foreach (XmlNode node in doc.SelectNodes(itemsXpath + "/*" + relativeXpath).Cast<XmlNode>().ToList())
            {
                node.ParentNode.RemoveChild(node);
            }
            doc.Save(file);
        }

        /// <summary>
        /// Loads from a stream: loading by name goes through a Uri, which under Mono turns the
        /// backslashes of a path into slashes.
        /// </summary>
        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream stream = File.OpenRead(file))
            {
                doc.Load(stream);
            }
            return doc;
        }

        // ---------- Special folders

        public enum SpecialName
        {
            ModuleDataDirectory,
            ModuleDataDataDirectory
        }

        public static string GetSpecialName(SpecialName name, string id)
        {
            // The common application data folder, a fixed vendor subfolder, then Programs\id;
            // ModuleDataDataDirectory adds a further "\Data".
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\" + id);
            return SpecialName.ModuleDataDataDirectory == name ? directory + @"\Data" : directory;
        }
    }
}
