/*
 * Installs an optional application and a set of named profiles that are merged into a shared
 * settings XML file, then writes a tagged record of what was installed. Count, Description,
 * Targets and Selection share one layout: the application comes first when it is included, and the
 * profiles follow. Install copies the application from the package's BA folder unless the
 * installed copy is newer. It then merges each selected profile from BP\Settings.xml into the
 * per-application settings file, replacing any profile with the same name. The record has optional
 * BA and BP sections and ends with XX.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.IO;
using Installer.Common;
using Installer.Properties;
using System.Windows.Forms;

namespace Installer.Modules
{
    public class WinBarCodeGenerator : IModule, ISerializable
    {
        //*****************************************************************
        #region Public Members

        public Guid TypeId
        {
            get { return new Guid("{436745C2-894B-46CD-86DE-62613A89DEB1}"); }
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
                // For example, the application plus 3 profiles gives 4. This count sizes Selection
                // and fixes the indexes of the selected array used by Install.
                return (m_IncludeApplication ? 1 : 0) + m_ProfileNames.Length;
            }
        }

        public string[][] Description
        {
            get
            {
                // The second row holds "Application" when it is included and then "Profile:
                // <name>" for each profile, matching Selection's indexes. The summary row gets the
                // application prefix only in the included case.
                List<string> subItems = new List<string>();
                if (m_IncludeApplication)
                {
                    subItems.Add(@"Application");
                }
                foreach (string profile in m_ProfileNames)
                {
                    subItems.Add(@"Profile: " + profile);
                }
                return new string[2][]
                {
                    new string[1]{((m_IncludeApplication ? (m_ApplicationName + @", ") : @"") + m_ProfileNames.Length + @" " + ((1 == m_ProfileNames.Length) ? (m_ApplicationName + @" profile") : (m_ApplicationName + @" profiles")))},
                    subItems.ToArray()
                };
            }
        }

        public string[] Targets
        {
            // Repeats the first application target once for each entry of the description's second
            // row, which means once per Count entry.
            get { return Description[1].Select<string, string>(description => { return m_ApplicationTargets[0]; }).ToArray(); }
        }

        public WinBarCodeGenerator()
        {
        }

        /// <summary>
        /// Format version for this instance; Install proceeds only for V1000.
        /// </summary>
        private readonly int m_InstallVersion;
        private readonly bool m_IncludeApplication;
        private readonly string m_ApplicationName;
        private readonly string m_ApplicationId;
        private readonly string m_ApplicationStringId;
        private readonly string m_ApplicationCategory;
        private readonly string m_ApplicationExe;
        private readonly string[] m_ApplicationTargets;
        private readonly string[] m_ProfileNames;
        /// <summary>
        /// Packaged application version as a string; Install compares it with the installed
        /// executable's assembly version. It stays null when a record has no BA section.
        /// </summary>
        private readonly string m_Version;

        public WinBarCodeGenerator(
            int installVersion,
            bool includeApplication,
            string applicationName,
            string applicationId,
            string applicationStringId,
            string applicationCategory,
            string applicationExe,
            string[] applicationTargets,
            string[] profileNames,
            string version)
        {
            m_InstallVersion = installVersion;
            m_IncludeApplication = includeApplication;
            m_ApplicationName = applicationName;
            m_ApplicationId = applicationId;
            m_ApplicationStringId = applicationStringId;
            m_ApplicationCategory = applicationCategory;
            m_ApplicationExe = applicationExe;
            m_ApplicationTargets = applicationTargets;
            m_ProfileNames = profileNames;
            m_Version = version;
        }

        public ISerializable Deserialize(TextDeserializer reader)
        {
            // After version 1000 and the targets array, tagged sections follow until XX. BA
            // carries six strings and switches the application on, and BP carries the profile
            // names. Any other tag is read and ignored with no payload consumed, and a missing
            // section keeps its defaults: no application, no profiles, and a null version.
            if ((int)Version.V1000 == reader.ReadInt32())
            {
                bool includeApplication = false;
                string applicationName = string.Empty;
                string applicationId = string.Empty;
                string applicationStringId = string.Empty;
                string applicationCategory = string.Empty;
                string applicationExe = string.Empty;
                string[] applicationTargets = reader.ReadArrayString();
                string[] profileNames = new string[0];
                string version = null;

                string tag;
                while (@"XX" != (tag = reader.ReadString()))
                {
                    switch (tag)
                    {
                        case @"BA":
                            includeApplication = true;
                            applicationName = reader.ReadString();
                            applicationId = reader.ReadString();
                            applicationStringId = reader.ReadString();
                            applicationCategory = reader.ReadString();
                            applicationExe = reader.ReadString();
                            version = reader.ReadString();
                            break;
                        case @"BP":
                            profileNames = reader.ReadArrayString();
                            break;
                    }
                }
                return new WinBarCodeGenerator(
                    (int)Version.V1000,
                    includeApplication,
                    applicationName,
                    applicationId,
                    applicationStringId,
                    applicationCategory,
                    applicationExe,
                    applicationTargets,
                    profileNames,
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
            // Every entry starts as demoFiles, and the application slot at index 0 is forced on
            // when it exists. For example, the application plus 2 profiles with demoFiles false
            // gives {true, false, false}.
            bool[] result = new bool[Count];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = demoFiles;
            }
            if (m_IncludeApplication)
            {
                result[0] = true;
            }
            return result;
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
                // Checked before anything is written, so a running process aborts the install with
                // no partial record.
                if (0 != Process.GetProcessesByName("BarCodeGenerator").Length)
                {
                    throw new Exception("Please close Bar Code Generator and try again.");
                }

                // The header is the version and then the targets array. It is always written, so
                // the closing XX forms a complete record even when nothing is installed.
                writer.Write((int)Version.V2000);
                writer.Write(m_ApplicationTargets);

                // Offset of the first profile within selected; it is set to 1 below whenever the
                // application occupies index 0.
                int selection = 0;
                if (m_IncludeApplication && selected[0])
                {
                    string installDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs"), m_ApplicationStringId);
                    string applicationExe = Path.Combine(installDir, m_ApplicationExe);
                    InstallMode installMode = InstallMode.New;
                    if (File.Exists(applicationExe))
                    {
                        // If the version string cannot be parsed or the executable's assembly
                        // version cannot be read, the exception is swallowed and the mode stays
                        // New, so installation goes ahead.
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
                    // New, Same and Newer all reinstall: the old folder is deleted and replaced by
                    // the package's BA folder, shortcuts are created, the product is registered,
                    // and a BA section is written in Deserialize's read order. Older writes no BA
                    // section and leaves result false.
                    if (InstallMode.Older != installMode)
                    {
                        string source = Path.Combine(folder, "BA");
                        result = true;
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
                        writer.Write(@"BA");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationId);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                    }
                    // Runs whenever the application was selected, whether or not the copy
                    // happened.
                    Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId);
                }

                selection = m_IncludeApplication ? 1 : 0;

                // Profiles are processed only when the package has a BP folder. Its Settings.xml
                // must have a BarCodeGeneratorSettings root, or an exception is thrown.
                string folderBP = Path.Combine(folder, "BP");
                if (Directory.Exists(folderBP))
                {
                    string packageSettings = Path.Combine(folderBP, "Settings.xml");
                    XmlDocument oldDoc = new XmlDocument();
                    using (Stream stream = File.OpenRead(packageSettings)) oldDoc.Load(stream);
                    if (@"BarCodeGeneratorSettings" != oldDoc.DocumentElement.Name)
                    {
                        throw new Exception();
                    }
                    XmlNodeList oldNodes = oldDoc.SelectNodes(@"//BarCodeGeneratorSettings/Profiles/I/Name");

                    // The target is <module data directory>\<StringId>Settings.xml. When it is
                    // missing, the directory is created and the embedded default settings become
                    // the starting document, which is checked for the same root.
                    string settingsDataDir = Utilities.GetSpecialName(Utilities.SpecialName.ModuleDataDirectory, m_ApplicationStringId);
                    string destFile = Path.Combine(settingsDataDir, m_ApplicationStringId + @"Settings.xml");
                    XmlDocument newDoc = new XmlDocument();
                    if (File.Exists(destFile))
                    {
                        using (Stream stream = File.OpenRead(destFile)) newDoc.Load(stream);
                    }
                    else
                    {
                        Utilities.CreateDirectory(settingsDataDir);
                        newDoc.LoadXml(Resources.BarCodeGeneratorDefaultSettings);
                    }
                    if (@"BarCodeGeneratorSettings" != newDoc.DocumentElement.Name)
                    {
                        throw new Exception();
                    }
                    XmlNodeList newNodes = newDoc.SelectNodes(@"//BarCodeGeneratorSettings/Profiles/I/Name");
                    bool save = false;

                    List<string> saved = new List<string>();

                    // selected[selection + profile] maps profile k to index k, or to index k + 1
                    // when the application is included.
                    for (int profile = 0; profile < m_ProfileNames.Length; ++profile)
                    {
                        if (selected[selection + profile])
                        {
                            string profileName = m_ProfileNames[profile];
                            saved.Add(profileName);
                            XmlNode oldNode = oldNodes.Cast<XmlNode>().FirstOrDefault<XmlNode>(xmlNode => { return profileName == xmlNode.InnerText; });
                            XmlNode newNode = newNodes.Cast<XmlNode>().FirstOrDefault<XmlNode>(xmlNode => { return profileName == xmlNode.InnerText; });
                            if (null != newNode)
                            {
                                newNode.ParentNode.ParentNode.RemoveChild(newNode.ParentNode);
                            }
                            // The imported profile is appended at the end of Profiles, so replaced
                            // profiles move to the end; the default settings have no Profiles yet.
                            (newDoc.DocumentElement.SelectSingleNode(@"Profiles") ?? newDoc.DocumentElement.AppendChild(newDoc.CreateElement(@"Profiles"))).AppendChild(newDoc.ImportNode(oldNode.ParentNode, true));
                            save = true;
                        }
                    }
                    // The settings file is written only when at least one profile was merged, so
                    // an install with no selected profiles leaves it untouched.
                    if (save)
                    {
                        newDoc.Save(destFile);
                    }

                    // The BP section is left out when no profile was selected, and Deserialize
                    // then leaves profileNames empty.
                    if (0 < saved.Count)
                    {
                        writer.Write(@"BP");
                        writer.Write(saved.ToArray());
                    }
                }

                writer.Write(@"XX");
            }
            else
            {
                throw new Exception(@"Install '" + Label + @"': Unexpected version.");
            }
            // True only when the application was copied; merging profiles alone leaves it false.
            return result;
        }

        #endregion

        //*****************************************************************
        #region Helpers

        enum InstallMode { New = 0, Older, Same, Newer };

        /// <summary>
        /// V1000 is the accepted input format; V2000 is written at the start of every install
        /// record.
        /// </summary>
        enum Version { V1000 = 1000, V2000 = 2000 };

        #endregion
    }
}
