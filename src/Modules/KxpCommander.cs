/*
 * Installs a single application module from a versioned text record. Deserialize reads a
 * version-1000 record of tagged fields into a new instance. Install then checks the host bin
 * folder, a valid target and that a named process is not running. Only after those checks does it
 * copy the application folder, create shortcuts, register the product and write an install record
 * back through the TextSerializer. That record starts with 2000, holds a CC field block only when
 * files were copied, and ends with the same XX terminator that Deserialize loops until.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Installer.Modules
{
    public class KxpCommander : IModule
    {
        public Guid TypeId { get { return new Guid("{4F043339-2D2C-41CC-9077-51734520FD11}"); } }
        public String Label { get { return "Express,Applications"; } }
        public String Category { get { return "Module"; } }
        /// <summary>
        /// Count is fixed at one, so Selection returns a one-element array and Install reads only
        /// selected[0].
        /// </summary>
        public Int32 Count { get { return 1; } }
        /// <summary>
        /// Two one-element rows: the application name, then a fixed type label.
        /// </summary>
        public String[][] Description { get { return new String[][] { new String[] { m_ApplicationName }, new String[] { "Application" } }; } }
        public String[] Targets { get { return m_ApplicationTargets; } }

        /// <summary>
        /// Install proceeds only when this is 1000, the value Deserialize always passes.
        /// </summary>
        readonly Int32 m_InstallVersion;

        readonly String m_ApplicationName;
        readonly String m_ApplicationId;
        readonly String m_ApplicationStringId;
        readonly String m_ApplicationCategory;
        readonly String m_ApplicationExe;
        readonly String[] m_ApplicationTargets;
        readonly String m_Version;

        /// <summary>
        /// Deserialize reads no instance state, so a blank instance built here can call it to
        /// obtain a populated one.
        /// </summary>
        public KxpCommander(
            )
        {
        }

        public KxpCommander(
            Int32 installVersion,
            String applicationName,
            String applicationId,
            String applicationStringId,
            String applicationCategory,
            String applicationExe,
            String[] applicationTargets,
            String version
            )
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

        public Installer.Common.ISerializable Deserialize(
            Installer.Common.TextDeserializer reader
            )
        {
            // The leading integer is the record format version; any value other than 1000 falls
            // through to the exception.
            if (1000 == reader.ReadInt32())
            {
                // Defaults used when the record holds no CC block: empty strings and an empty
                // target array, with version left null.
                String applicationName = String.Empty;
                String applicationId = String.Empty;
                String applicationStringId = String.Empty;
                String applicationCategory = String.Empty;
                String applicationExe = String.Empty;
                String[] applicationTargets = new String[0];
                String version = null;

                String tag;
                // Tags are read until XX, and any other tag is consumed as a bare string and
                // ignored. A CC tag must be followed by six strings and a string array to keep the
                // reader aligned, and a later CC block overwrites an earlier one.
                while ("XX" != (tag = reader.ReadString()))
                {
                    if (tag == "CC")
                    {
                        applicationName = reader.ReadString();
                        applicationId = reader.ReadString();
                        applicationStringId = reader.ReadString();
                        applicationCategory = reader.ReadString();
                        applicationExe = reader.ReadString();
                        // This order matches the CC block Install writes: version comes before the
                        // targets array.
                        version = reader.ReadString();
                        applicationTargets = reader.ReadArrayString();
                    }
                }

                return new KxpCommander(1000, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets, version);
            }

            throw new Exception("Deserialization: Unexpected version.");
        }

        public void Serialize(
            Installer.Common.TextSerializer writer
            )
        {
            throw new Exception();
        }

        public Boolean[] Selection(
            Boolean includeDemoFiles
            )
        {
            return Enumerable.Range(0, Count).Select(selected => true).ToArray();
        }

        public Boolean Install(
            Boolean silent,
            String folder,
            String expressBin,
            String expressDb,
            String captureBin,
            String totalAgilityBin,
            Installer.Common.TextSerializer writer,
            Boolean[] selected,
            Boolean disableWorkflowsAndTasks,
            out String[] warnings,
            out Tuple<String, String>[] postInstallers
            )
        {
            warnings = new String[0];
            postInstallers = new Tuple<String, String>[0];
            Boolean installed = false;
            if (m_InstallVersion == 1000)
            {
                if (!Directory.Exists(expressBin))
                {
                    throw new Exception("Kofax Express is not installed.");
                }
                if (!Installer.Common.Utilities.AnyValidTarget(m_ApplicationTargets, false))
                {
                    throw new Exception("Commander: no valid target application installed, expecting " + String.Join("; ", m_ApplicationTargets));
                }
                if (Process.GetProcessesByName("cbCommander").Length != 0)
                {
                    throw new Exception("Please close cbCommander and try again.");
                }

                // The 2000 header is written even when nothing is selected, so the record is
                // always 2000, an optional CC block, then XX.
                writer.Write(2000);

                if (selected[0])
                {
                    // write files
                    String expressPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorreNia\\Express\\Programs"), m_ApplicationStringId);
                    // The folder sits under Program Files in a fixed subpath named by the string
                    // id, and the executable is looked up inside it.
                    String applicationExePath = Path.Combine(expressPath, m_ApplicationExe);
                    // decide whether to upgrade
                    InstallMode installMode = InstallMode.New;
                    if (File.Exists(applicationExePath))
                    {
                        try
                        {
                            Version installVersion = new Version(m_Version);
                            Version fileVersion = System.Reflection.AssemblyName.GetAssemblyName(applicationExePath).Version;
                            if (installVersion < fileVersion) installMode = InstallMode.Older;
                            else if (installVersion == fileVersion) installMode = InstallMode.Same;
                            else installMode = InstallMode.Newer;
                        }
                        catch (Exception)
                        {
                            // using New
                        }
                    }
                    // maybe upgrade
                    String sourcePath = Path.Combine(folder, "CC");
                    // Same and Newer both reinstall. The folder is deleted before copying so files
                    // dropped from the package do not remain.
                    if (InstallMode.Older != installMode)
                    {
                        installed = true;
                        Installer.Common.Utilities.DeleteDirectory(expressPath);
                        Installer.Common.Utilities.CopyDirectory(sourcePath, expressPath, null);
                        Installer.Common.Utilities.CreateShortcuts(m_ApplicationName, applicationExePath, -1, "", false);
                        Installer.Common.Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, applicationExePath);
                        // The CC block mirrors the field order Deserialize reads back.
                        writer.Write("CC");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationId);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                        writer.Write(m_ApplicationTargets);
                    }
                    // This runs whenever the module is selected, including when an installed newer
                    // build caused the copy to be skipped.
                    Installer.Common.Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, -1);
                }
                writer.Write("XX");
            }
            else
            {
                throw new Exception("Install '" + Label + "': Unexpected version.");
            }

            // True only when the folder was copied.
            return installed;
        }

        private enum InstallMode { New, Older, Same, Newer };
    }
}
