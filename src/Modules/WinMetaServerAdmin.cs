/*
 * Installs a single administration client application from a package folder and writes a tagged
 * record of what it installed to the TextSerializer. Deserialize builds an instance from a record
 * stream, which fills the readonly fields that Install later uses. Install compares the packaged
 * version with the assembly version already on disk, then replaces the program folders, copies the
 * action data, queues two post-install commands, recreates the shortcut and registers the product.
 * Its one selectable item is always selected.
 */
using System;
using System.IO;
using Installer.Common;
using System.Reflection;
using System.Diagnostics;
using System.Linq;

namespace Installer.Modules
{
    public class WinMetaServerAdmin : IModule, ISerializable
    {
        /// <summary>
        /// The Guid is parsed from the same literal on every read, so every instance reports the
        /// same type identity.
        /// </summary>
        public Guid TypeId { get { return new Guid("{40C8834B-D573-406A-87CF-3F6D86E47E60}"); } }

        public string Label { get { return "Windows,Applications"; } }

        public string Category { get { return "Module"; } }

        public int Count { get { return 1; } }

        /// <summary>
        /// Two rows: the first holds the application name as the heading, and the second holds one
        /// bullet, which matches Count of 1.
        /// </summary>
        public string[][] Description { get { return new string[][] { new string[] { m_ApplicationName }, new string[] { @"Application" } }; } }

        public string[] Targets { get { return m_ApplicationTargets; } }

        public WinMetaServerAdmin() { }

        public WinMetaServerAdmin(int installVersion,
            string applicationName, string applicationId, string applicationStringId, string applicationCategory, string applicationExe, string[] applicationTargets, string version)
        {
            m_InstallVersion = installVersion;
            m_ApplicationName = applicationName;
            m_ApplicationId = applicationId;
            m_ApplicationStringId = applicationStringId;
            m_ApplicationCategory = applicationCategory;
            m_ApplicationExe = applicationExe;
            m_ApplicationTargets = applicationTargets;
            m_Version = version;
        }

        public ISerializable Deserialize(TextDeserializer reader)
        {
            // The leading integer is the record format. Only 1000 is understood, and any other
            // value throws.
            switch (reader.ReadInt32())
            {
                case 1000:
                {
                    string applicationName = string.Empty;
                    string applicationId = string.Empty;
                    string applicationStringId = string.Empty;
                    string applicationCategory = string.Empty;
                    string applicationExe = string.Empty;
                    string[] applicationTargets = new string[0];
                    string version = null;
                    // Reads tags until the XX terminator. Tags other than MA fall through the
                    // switch and are ignored. If no MA block appears, the defaults above are kept:
                    // empty strings, an empty targets array and a null version.
                    for (; ;)
                    {
                        string type = reader.ReadString();
                        if (type == @"XX") break;
                        switch (type)
                        {
                            case @"MA":
                                applicationName = reader.ReadString();
                                applicationId = reader.ReadString();
                                applicationStringId = reader.ReadString();
                                applicationCategory = reader.ReadString();
                                applicationExe = reader.ReadString();
                                // In this block the version comes before the targets array, the
                                // same order in which Install writes the fields.
                                version = reader.ReadString();
                                applicationTargets = reader.ReadArrayString();
                                break;
                        }
                    }

                    // Passing 1000 as the install version is what lets Install pass its version
                    // check.
                    return new WinMetaServerAdmin(1000, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets, version);
                }
                default: throw new Exception(@"Deserialization: Unexpected version.");
            }
        }

        public void Serialize(TextSerializer writer)
        {
            throw new Exception();
        }

        public bool[] Selection(bool demoFiles)
        {
            // Produces Count entries, all true, so with Count of 1 the result is always a single
            // true, whatever demoFiles is.
            return Enumerable.Range(0, Count).Select(selected => true).ToArray();
        }

        /// <summary>
        /// The outcome of comparing the packaged version with the installed one. Only Older stops
        /// the install.
        /// </summary>
        private enum InstallMode
        {
            New,
            Older,
            Same,
            Newer
        }

        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            // The result stays false unless the copy block below runs. When the item is not
            // selected, or the installed copy is newer, the method returns false.
            var result = false;
            warnings = new string[0];
            var commands = new System.Collections.Generic.List<Tuple<string, string>>();
            if (1000 == m_InstallVersion)
            {
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var adminFolder = Path.Combine(programFiles, @"DorreNia\Programs\Admin");
                var appExe = Path.Combine(adminFolder, m_ApplicationExe);

                // Refuses to overwrite the executable while a process named Admin runs from
                // exactly appExe. Processes whose MainModule is null, or that run from another
                // path, do not block the install.
                if (Process.GetProcessesByName(@"Admin").Any(process => null != process.MainModule && process.MainModule.FileName == appExe)) throw new Exception(@"Please close the MetaServer Admin Client and try again.");

                // The format number is written here and XX is written at the end on every path
                // that reaches this point, even when nothing is copied.
                writer.Write(2000);
                if (selected[0])
                {
                    // Stays New when no executable exists, or when either version can't be read. A
                    // null or unparsable m_Version, or a file that is not a .NET assembly, throws
                    // into the empty catch.
                    var installMode = InstallMode.New;
                    if (File.Exists(appExe))
                    {
                        try
                        {
                            var newVersion = new Version(m_Version);
                            var oldVersion = AssemblyName.GetAssemblyName(appExe).Version;

                            // For example, packaged 2.1 over an installed 2.0 gives Newer, while
                            // packaged 1.9 gives Older. With Older, the whole block below is
                            // skipped and result stays false.
                            if (newVersion < oldVersion) installMode = InstallMode.Older;
                            else if (newVersion == oldVersion) installMode = InstallMode.Same;
                            else installMode = InstallMode.Newer;
                        }
                        catch (Exception) { }
                    }

                    // Same is treated like Newer, so reinstalling over the same version goes
                    // ahead.
                    if (InstallMode.Older != installMode)
                    {
                        var dataFiles = Path.Combine(folder, @"MA");
                        result = true;
                        Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, 2);

                        // The program folder and the matching folder under common application data
                        // are removed before anything is copied.
                        Utilities.DeleteDirectory(Path.Combine(programFiles, @"DorreNia\Programs\MetaServerAdmin"));
                        Utilities.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\MetaServerAdmin"));

                        // The shared client files sit beside the install folder, so "folder\MA"
                        // and "parent-of-folder\MC" are merged into adminFolder.
                        var client = Path.Combine(Path.GetDirectoryName(folder), @"MC");

                        // adminFolder and the MetaMan folder are wiped first, so files dropped from
                        // this release do not linger from the old one.
                        Utilities.DeleteDirectory(adminFolder);
                        // metaMan is a sibling of adminFolder and is deleted in every case, even
                        // when the package has no MM folder to refill it.
                        var metaMan = Path.Combine(Path.GetDirectoryName(adminFolder), @"MetaMan");
                        Utilities.DeleteDirectory(metaMan);

                        Utilities.CopyCommonDirectory(dataFiles, client, adminFolder);

                        var manFiles = Path.Combine(folder, @"MM");
                        if (Directory.Exists(manFiles))
                        {
                            // This copy only happens when the package contains an MM folder.
                            Utilities.CopyDirectory(manFiles, metaMan, null);
                        }

                        var actions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\Admin\Data\Actions");
                        var newActions = Path.Combine(folder, @"AC");
                        // The actions folder is replaced as a whole by the packaged AC folder.
                        Utilities.DeleteDirectory(actions);
                        Utilities.CopyDirectory(newActions, actions, null);

                        var vrsSetup = Path.Combine(actions, @"Kofax VRS\PostInstall\VRSSDKRT.exe");
                        // The command string joins the executable path and its arguments with a
                        // '|' character. The path in the arguments is quoted so that spaces in
                        // adminFolder survive. The commands are only collected here and are handed
                        // back through postInstallers.
                        vrsSetup += string.Concat(@"|-s -a", @" DIR=""", adminFolder, @"""", @" APP=""Admin""");
                        commands.Add(new Tuple<string, string>(vrsSetup, string.Empty));

                        var vrsPatch = Path.Combine(actions, @"Kofax VRS\PostInstall\VrsSdkPatch.exe");
                        vrsPatch += string.Concat(@"|/d """, adminFolder, @"""");
                        commands.Add(new Tuple<string, string>(vrsPatch, string.Empty));

                        // Both shortcut names are removed before the current shortcut is created,
                        // so neither an old shortcut nor a duplicate remains.
                        Utilities.DeleteShortcuts(@"Admin");
                        Utilities.DeleteShortcuts(@"MetaServer Admin");

                        Utilities.CreateCommonShortcuts(@"MetaServer Admin", appExe, -1, string.Empty, false);
                        Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, appExe);

                        // The field order here matches the MA block that Deserialize reads: name,
                        // id, string id, category, exe, version, then the targets array.
                        writer.Write(@"MA");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationId);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);

                        writer.Write(m_ApplicationTargets);
                    }
                }

                writer.Write(@"XX");
            }
            else throw new Exception(string.Concat(@"Install '", Label, @"': Unexpected version."));
            // postInstallers is assigned only on this path. It is empty when the item was skipped
            // or the installed copy was newer.
            postInstallers = commands.ToArray();
            return result;
        }

        /// <summary>
        /// Set only by the parameterized constructor. An instance made with the parameterless
        /// constructor keeps 0 here, so its Install throws.
        /// </summary>
        private readonly int m_InstallVersion;

        private readonly string m_ApplicationName, m_ApplicationId, m_ApplicationStringId, m_ApplicationCategory, m_ApplicationExe;
        private readonly string[] m_ApplicationTargets;
        private readonly string m_Version;
    }
}
