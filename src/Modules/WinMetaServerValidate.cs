/*
 * Installs a single client application from the package folder "MV" into a fixed folder under
 * Program Files, and records what it did. Deserialize reads the MV manifest section; Selection
 * always selects the one slot. Install refuses to run while the client is open from the target
 * folder. When the package is not older than the installed client, Install clears earlier install
 * folders and shortcuts, copies the files, registers the product, and writes a record of 2000, an
 * MV section and "XX".
 */
using System;
using System.Linq;
using Directory = System.IO.Directory;
using Environment = System.Environment;
using File = System.IO.File;
using IOPath = System.IO.Path;
using AssemblyName = System.Reflection.AssemblyName;
using Process = System.Diagnostics.Process;
using Utilities = Installer.Common.Utilities;

namespace Installer.Modules
{
    /// <summary>
    /// The parameterless constructor serves as the prototype for Deserialize, which returns a
    /// populated instance.
    /// </summary>
    public class WinMetaServerValidate : Common.ISerializable, IModule
    {
        /// <summary>
        /// Manifest format version. Only 1000 is accepted.
        /// </summary>
        private readonly int m_InstallVersion;

        private readonly string m_ApplicationName;
        private readonly string m_ApplicationId;
        private readonly string m_ApplicationStringId;
        private readonly string m_ApplicationCategory;
        private readonly string m_ApplicationExe;
        private readonly string[] m_ApplicationTargets;
        /// <summary>
        /// Null when the manifest has no MV section. In that case the version comparison in Install
        /// throws inside its try, and the mode stays New.
        /// </summary>
        private readonly string m_Version;

        public Guid TypeId { get { return new Guid("{D1A31DB6-D223-48B7-B646-2FE943896395}"); } }
        public string Label { get { return "Windows,Applications"; } }

        /// <summary>
        /// Software component category.
        /// </summary>
        public string Category { get { return "Module"; } }
        /// <summary>
        /// The module has exactly one slot, the application.
        /// </summary>
        public int Count { get { return 1; } }
        /// <summary>
        /// The summary is the application name, and the single slot line is "Application".
        /// </summary>
        public string[][] Description { get { return new[] { new[] { m_ApplicationName }, new[] { "Application" } }; } }
        public string[] Targets { get { return m_ApplicationTargets; } }

        public WinMetaServerValidate()
        {
        }

        public WinMetaServerValidate(int installVersion, string applicationName, string applicationId, string applicationStringId, string applicationCategory, string applicationExe, string[] applicationTargets, string version)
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

        /// <summary>
        /// Only the MV tag is read. Other tags read no payload. If no MV section appears, every
        /// string field stays empty and the targets array is empty.
        /// </summary>
        public Common.ISerializable Deserialize(Common.TextDeserializer reader)
        {
            int installVersion = reader.ReadInt32();
            if (1000 == installVersion)
            {
                string applicationName = string.Empty;
                string applicationId = string.Empty;
                string applicationStringId = string.Empty;
                string applicationCategory = string.Empty;
                string applicationExe = string.Empty;
                string[] applicationTargets = new string[0];

                string version = null;

                string tag;
                while ("XX" != (tag = reader.ReadString()))
                {
                    if (tag == "MV")
                    {
                        applicationName = reader.ReadString();
                        applicationId = reader.ReadString();
                        applicationStringId = reader.ReadString();
                        applicationCategory = reader.ReadString();
                        applicationExe = reader.ReadString();
                        version = reader.ReadString();
                        applicationTargets = reader.ReadArrayString();
                    }
                }
                return new WinMetaServerValidate(installVersion, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets, version);
            }

            throw new Exception("Deserialization: Unexpected version.");
        }

        public void Serialize(Common.TextSerializer writer)
        {
            throw new Exception();
        }

        /// <summary>
        /// Every slot is selected whatever demoFiles is, so the result is always [true].
        /// </summary>
        public bool[] Selection(bool demoFiles)
        {
            return (from selected in Enumerable.Range(0, Count)
                    select true).ToArray();
        }

        /// <summary>
        /// Returns true only when the application files were copied. warnings and postInstallers
        /// are always empty.
        /// </summary>
        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin,  string totalAgilityBin, 
            Common.TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            bool didAnything = false;
            warnings = new string[0];
            postInstallers = new Tuple<string, string>[0];

            if (m_InstallVersion == 1000)
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string targetFolder = IOPath.Combine(programFiles, "DorreNia\\Programs\\Validation");
                string applicationExe = IOPath.Combine(targetFolder, m_ApplicationExe);

                // Compares each running "Validate" process's main module path exactly against the
                // target executable path. A client started from another location does not block
                // the install.
                if (Process.GetProcessesByName("Validate").Any(process => process.MainModule.FileName == applicationExe))
                    throw new Exception("Please close the MetaServer Validation Client and try again.");

                // The record starts with 2000, followed by optional sections and the "XX"
                // terminator.
                writer.Write(2000);     // installer version

                // 0: Application
                if (selected[0])
                {
                    InstallMode mode = InstallMode.New;
                    // Without an existing executable the mode stays New. Any failure in reading or
                    // parsing a version also leaves it New.
                    if (File.Exists(applicationExe))
                    {
                        try
                        {
                            var installingVersion = new Version(m_Version);
                            var productVersion = AssemblyName.GetAssemblyName(applicationExe).Version;
                            if (installingVersion < productVersion)
                                mode = InstallMode.Older;
                            else if (installingVersion == productVersion)
                                mode = InstallMode.Same;
                            else
                                mode = InstallMode.Newer;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Only a package older than the installed client skips the copy.
                    if (InstallMode.Older != mode)
                    {
                        string msSource = IOPath.Combine(folder, "MV");
                        didAnything = true;

                        // Removes the old-style uninstaller and the folders of the earlier layout
                        // before installing into targetFolder.
                        Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, (int)Utilities.IconIndex.Software);
                        Utilities.DeleteDirectory(IOPath.Combine(programFiles, "DorreNia\\Programs\\MetaServerValidation"));
                        Utilities.DeleteDirectory(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\MetaServerValidation"));
                        Utilities.DeleteDirectory(targetFolder);

                        string commonFolder = IOPath.Combine(IOPath.GetDirectoryName(folder), "MC");
                        Utilities.DeleteDirectory(targetFolder);
                        // Copies the package's "MV" folder into targetFolder, with "MC" beside the
                        // package folder as the common source.
                        Utilities.CopyCommonDirectory(msSource, commonFolder, targetFolder);

                        // Removes both old shortcut names before creating the current one, so a
                        // reinstall leaves a single shortcut.
                        Utilities.DeleteShortcuts(@"Validation");
                        Utilities.DeleteShortcuts(@"MetaServer Operator");
                        Utilities.CreateCommonShortcuts(@"MetaServer Operator", applicationExe, (int)Utilities.IconIndex.App);

                        Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, applicationExe);

                        // The MV section fields match the order Deserialize reads for MV: name,
                        // id, string id, category, executable, version, targets.
                        writer.Write("MV");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationId);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                        writer.Write(m_ApplicationTargets);
                    }
                }

                writer.Write("XX");     // final marker
            }
            else
                throw new Exception("Install '" + Label + "': Unexpected version.");

            return didAnything;
        }

        /// <summary>
        /// Only Older changes behaviour; New, Same and Newer all copy.
        /// </summary>
        private enum InstallMode
        {
            New,
            Older,
            Same,
            Newer,
        }
    }
}
