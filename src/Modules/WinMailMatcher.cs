/*
 * Installs a single application from the package's MM folder and writes a tagged record of it.
 * Deserialize reads a V1000 record whose MM section carries the application's name, ids, category,
 * executable, version and targets. Install accepts only that version and refuses to run while the
 * application's process is active. It replaces the installed copy unless that copy's assembly
 * version is higher than the packaged one. The record is version 2000, an optional MM section,
 * then XX.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using Installer.Common;
using Installer.Properties;
using System.Windows.Forms;

namespace Installer.Modules
{
    public class WinMailMatcher : IModule, ISerializable
    {
        //*****************************************************************
        #region Public Members

        public Guid TypeId
        {
            get { return new Guid("{A9F5C18C-8E60-4A6B-8FAB-E1E35D1D853E}"); }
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
                // There is always exactly one entry, the application, so selected[0] alone
                // controls Install.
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
            // The stored targets array is returned as is, not once per entry.
            get { return m_ApplicationTargets; }
        }

        public WinMailMatcher()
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

        public WinMailMatcher(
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
                // Sections are read until XX, and only MM is understood, with fields in the order
                // Install writes them. A record without MM keeps the empty defaults and a null
                // version.
                while (@"XX" != (tag = reader.ReadString()))
                {
                    switch (tag)
                    {
                        case @"MM":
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
                return new WinMailMatcher(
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
            // The single application entry is always preselected, regardless of demoFiles.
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
                // Checked before any output, so a running process aborts the install with nothing
                // written.
                if (0 != Process.GetProcessesByName("MailMatcher").Length)
                {
                    throw new Exception("Please close Mail Matcher and try again.");
                }

                // Written before the selection check, so an unselected or skipped install still
                // produces version plus XX.
                writer.Write((int)Version.V2000);

                if (selected[0])
                {
                    string installDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs"), m_ApplicationStringId);
                    string applicationExe = Path.Combine(installDir, m_ApplicationExe);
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

                    string source = Path.Combine(folder, "MM");
                    // Every mode except Older reinstalls: old-style uninstaller removal, folder
                    // deletion and the copy from MM all happen before shortcuts and registration.
                    if (InstallMode.Older != installMode)
                    {
                        result = true;
                        Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, 2);
                        Utilities.DeleteDirectory(installDir);
                        Utilities.CopyDirectory(source, installDir);
                        Utilities.CreateShortcuts(m_ApplicationName, applicationExe);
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
                        writer.Write(@"MM");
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
            else
            {
                throw new Exception(@"Install '" + Label + @"': Unexpected version.");
            }
            // True only when the application was copied in this call.
            return result;
        }

        #endregion

        //*****************************************************************
        #region Helpers

        enum InstallMode { New = 0, Older, Same, Newer };

        enum Version { V1000 = 1000, V2000 = 2000 };

        #endregion
    }
}
