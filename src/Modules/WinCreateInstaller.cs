/*
 * Installs a single application from the package's CI folder, together with HTML templates from
 * its HT folder, and writes a tagged record of it. Deserialize reads a V1000 record whose CI
 * section carries the application details and targets. Install accepts only that version and
 * compares the packaged version with the installed executable, skipping the whole copy when the
 * installed one is newer. The written record is version 2000, an optional CI section, and the XX
 * terminator.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Installer.Common;
using Installer.Properties;
using System.Windows.Forms;

namespace Installer.Modules
{
    public class WinCreateInstaller : IModule, ISerializable
    {
        //*****************************************************************
        #region Public Members

        public Guid TypeId
        {
            get { return new Guid("{5A41BEE5-BE59-4116-9C75-8770C7B514C1}"); }
        }

        public string Label
        {
            get { return "Windows,Applications"; }
        }

        public string Category
        {
            get { return "Module"; }
        }

        public int Count
        {
            get
            {
                // There is always exactly one entry, the application, so selected[0] alone decides
                // whether Install does anything.
                return 1;
            }
        }

        public string[][] Description
        {
            get
            {
                return new string[2][]
                {
                    new string[1]{m_ApplicationName},
                    new string[1]{@"Application"}
                };
            }
        }

        public string[] Targets
        {
            // The stored array is returned as is, not repeated per entry.
            get { return m_ApplicationTargets; }
        }

        public WinCreateInstaller()
        {
        }

        private readonly int m_InstallVersion;
        private readonly string m_ApplicationName;
        private readonly string m_ApplicationId;
        private readonly string m_ApplicationStringId;
        private readonly string m_ApplicationCategory;
        private readonly string m_ApplicationExe;
        private readonly string[] m_ApplicationTargets;
        private readonly string m_Version;

        public WinCreateInstaller(
            int installVersion,
            string applicationName,
            string applicationId,
            string applicationStringId,
            string applicationCategory,
            string applicationExe,
            string[] applicationTargets,
            string version)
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
            if ((int)Version.V1000 == reader.ReadInt32())
            {
                string applicationName = string.Empty;
                string applicationId = string.Empty;
                string applicationStringId = string.Empty;
                string applicationCategory = string.Empty;
                string applicationExe = string.Empty;
                string[] applicationTargets = new string[0];
                string version = null;

                string tag;
                // Reads tagged sections until XX, and only CI is understood. Its fields come in
                // the order Install writes them, ending with the targets array. Without a CI
                // section the empty defaults remain and version stays null.
                while (@"XX" != (tag = reader.ReadString()))
                {
                    switch (tag)
                    {
                        case @"CI":
                            applicationName = reader.ReadString();
                            applicationId = reader.ReadString();
                            applicationStringId = reader.ReadString();
                            applicationCategory = reader.ReadString();
                            applicationExe = reader.ReadString();
                            version = reader.ReadString();
                            applicationTargets = reader.ReadArrayString();
                            break;
                    }
                }
                return new WinCreateInstaller(
                    (int)Version.V1000,
                    applicationName,
                    applicationId,
                    applicationStringId,
                    applicationCategory,
                    applicationExe,
                    applicationTargets,
                    version);
            }
            throw new Exception(@"Deserialization: Unexpected version.");
        }

        public void Serialize(TextSerializer writer)
        {
            throw new Exception();
        }

        public bool[] Selection(bool demoFiles)
        {
            // The single application entry is always preselected, whatever demoFiles is.
            return Enumerable.Range(0, Count).Select<int, bool>(selected => { return true; }).ToArray();
        }

        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks,
            out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            bool result = false;
            warnings = new string[0];
            postInstallers = new Tuple<string, string>[0];

            // all installer versions must be supported here for uninstallation to work.

            if ((int)Version.V1000 == m_InstallVersion)
            {
                // Written before the selection check, so an unselected or skipped install still
                // produces a record of version plus XX.
                writer.Write((int)Version.V2000);

                if (selected[0])
                {
                    string installDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs"), m_ApplicationStringId);
                    string applicationExe = Path.Combine(installDir, m_ApplicationExe);
                    // The mode stays New when no executable exists or its version cannot be read
                    // or parsed. Only an installed version higher than m_Version gives Older,
                    // which skips the whole copy.
                    InstallMode installMode = InstallMode.New;
                    if (File.Exists(applicationExe))
                    {
                        try
                        {
                            System.Version requestedInstallVersion = new System.Version(m_Version);
                            System.Version installedVersion = AssemblyName.GetAssemblyName(applicationExe).Version;
                            if (requestedInstallVersion < installedVersion)
                            {
                                installMode = InstallMode.Older;
                            }
                            else if (requestedInstallVersion == installedVersion)
                            {
                                installMode = InstallMode.Same;
                            }
                            else
                            {
                                installMode = InstallMode.Newer;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    string source = Path.Combine(folder, "CI");
                    if (InstallMode.Older != installMode)
                    {
                        result = true;
                        // Runs before the install folder is deleted and recopied from CI.
                        Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, 2);
                        Utilities.DeleteDirectory(installDir);
                        Utilities.CopyDirectory(source, installDir);

                        // The templates go from HT into an "HTML Templates" folder under the
                        // CreateInstaller module data directory. Unlike the program folder, that
                        // destination is not deleted first.
                        source = Path.Combine(folder, "HT");
                        string destination = Path.Combine(Utilities.GetSpecialName(Utilities.SpecialName.ModuleDataDataDirectory, @"CreateInstaller"), @"HTML Templates");
                        Utilities.CopyDirectory(source, destination);

                        Utilities.RegisterProduct(
                            m_ApplicationId,
                            m_ApplicationName,
                            m_ApplicationStringId,
                            m_ApplicationCategory,
                            m_Version,
                            m_ApplicationTargets,
                            applicationExe);
                        // The section fields follow Deserialize's read order: name, id, string id,
                        // category, exe, version, then targets.
                        writer.Write(@"CI");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationId);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                        writer.Write(m_ApplicationTargets);
                        // Shortcuts are created last, after registration and after the record has
                        // been written.
                        Utilities.CreateShortcuts(m_ApplicationName, applicationExe);
                    }
                }

                writer.Write(@"XX");
            }
            else
            {
                throw new Exception(@"Install '" + Label + @"': Unexpected version.");
            }
            // True only when the application was actually copied; an Older installed copy or an
            // unselected entry leaves it false.
            return result;
        }

        #endregion

        //*****************************************************************
        #region Helpers

        enum InstallMode { New = 0, Older, Same, Newer };

        /// <summary>
        /// V1000 is the accepted input format; V2000 heads each record that Install writes.
        /// </summary>
        enum Version { V1000 = 1000, V2000 = 2000 };

        #endregion
    }
}
