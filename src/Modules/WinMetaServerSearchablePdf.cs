/*
 * Installs an optional searchable-PDF application together with chosen script and language data
 * files, and writes a record of what was chosen. The selectable items share one flat index space:
 * the application first when it is included, then every script, then every language. Count,
 * Description, Targets, Selection and Install all depend on that order. Install checks versions
 * and an install location read from the registry, then copies the application, the required files,
 * and the files whose names begin with each selected script or language into a tessdata folder
 * tree.
 */
using System;
using System.IO;
using Installer.Common;
using System.Collections.Generic;
using System.Linq;

namespace Installer.Modules
{
    public class WinMetaServerSearchablePdf : IModule, ISerializable
    {
        public Guid TypeId { get { return new Guid("{2B9154A0-E631-4E1D-9DE3-9AB30E48520D}"); } }

        public string Label { get { return "Windows,Applications"; } }

        public string Category { get { return "Module"; } }

        /// <summary>
        /// For example, with the application included, 2 scripts and 3 languages, Count is 1 + 2 +
        /// 3 = 6.
        /// </summary>
        public int Count { get { return (m_IncludeApplication ? 1 : 0) + m_Scripts.Length + m_Languages.Length; } }

        public string[][] Description
        {
            get
            {
                var bullets = new List<string>();
                if (m_IncludeApplication) bullets.Add(@"Application");
                bullets.AddRange(m_Scripts.Select(script => @"Scripts: " + script));
                bullets.AddRange(m_Languages.Select(language => @"Languages: " + language));
                // The heading reads like "<name>, 1 Script, 2 Languages". The singular is used
                // only for a count of exactly 1, so 0 gives "0 Scripts". The bullets list the
                // items in index order.
                return new string[][] { new string[] { (m_IncludeApplication ? m_ApplicationName + @", " : string.Empty) + m_Scripts.Length.ToString() + @" " + (1 == m_Scripts.Length ? @"Script" : @"Scripts") + @", " + m_Languages.Length.ToString() + @" " + (1 == m_Languages.Length ? @"Language" : @"Languages") }, bullets.ToArray() };
            }
        }

        /// <summary>
        /// Gives one entry per bullet, each equal to the first application target, so its length
        /// equals Count.
        /// </summary>
        public string[] Targets { get { return Description[1].Select(description => m_ApplicationTargets[0]).ToArray(); } }

        public WinMetaServerSearchablePdf() { }

        public WinMetaServerSearchablePdf(int installVersion,
            bool includeApplication, string applicationName, string applicationId, string applicationStringId, string applicationCategory, string applicationExe, string[] applicationTargets,
            string[] scripts, string[] languages, string version)
        {
            m_InstallVersion = installVersion;
            m_IncludeApplication = includeApplication;
            m_ApplicationName = applicationName;
            m_ApplicationId = applicationId;
            m_ApplicationStringId = applicationStringId;
            m_ApplicationCategory = applicationCategory;
            m_ApplicationExe = applicationExe;
            m_ApplicationTargets = applicationTargets;
            m_Scripts = scripts;
            m_Languages = languages;
            m_Version = version;
        }

        public ISerializable Deserialize(TextDeserializer reader)
        {
            switch (reader.ReadInt32())
            {
                case 1000:
                {
                    var includeApplication = false;
                    var applicationName = string.Empty;
                    // The application id and the targets are read untagged, straight after the
                    // format number and before any tagged block. This matches Install, which
                    // writes them first.
                    var applicationId = reader.ReadString();
                    var applicationStringId = string.Empty;
                    var applicationCategory = string.Empty;
                    var applicationExe = string.Empty;
                    var applicationTargets = reader.ReadArrayString();
                    var scripts = new string[0];
                    var languages = new string[0];
                    string version = null;
                    for (; ;)
                    {
                        var type = reader.ReadString();
                        if (type == @"XX") break;
                        switch (type)
                        {
                            case @"SP":
                            {
                                // includeApplication becomes true only when an SP block is present
                                // in the stream.
                                includeApplication = true;
                                applicationName = reader.ReadString();
                                applicationStringId = reader.ReadString();
                                applicationCategory = reader.ReadString();
                                applicationExe = reader.ReadString();
                                version = reader.ReadString();
                                break;
                            }
                            case @"SC":
                            {
                                scripts = reader.ReadArrayString();
                                break;
                            }
                            case @"LG":
                            {
                                languages = reader.ReadArrayString();
                                break;
                            }
                        }
                    }

                    return new WinMetaServerSearchablePdf(1000, includeApplication, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets, scripts, languages, version);
                }
                default: throw new Exception(@"Deserialization: Unexpected version.");
            }
        }

        public void Serialize(TextSerializer writer)
        {
            throw new Exception();
        }

        public bool[] Selection(bool includeDemoFiles)
        {
            // Scripts and languages follow includeDemoFiles, while the application item is forced
            // on. For example, with Count 6 and false, the result is [true, false, false, false,
            // false, false].
            var result = new bool[Count];
            for (var index = 0; index < result.Length; ++index) result[index] = includeDemoFiles;
            if (m_IncludeApplication) result[0] = true;
            return result;
        }

        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            var result = false;
            warnings = new string[0];
            postInstallers = new Tuple<string, string>[0];

            if (1000 == m_InstallVersion)
            {
                var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs\SearchablePdf");
                var tessdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs\SearchablePdf\tessdata\script");

                // Reads the installed version under a fixed registry id. The value is an empty
                // string when it is missing or unreadable, and then the check below is skipped.
                var oldVersion = ApplicationVersion(@"5edc4fab-79b3-4c13-8323-66275af10535");
                var newVersion = null == m_Version ? null : new Version(m_Version);

                // Blocks the install when the installed version is at or below the fixed threshold
                // and the packaged version is 5.5 or higher. For example, an installed 3.0 with a
                // packaged 5.5 throws.
                if (!string.IsNullOrEmpty(oldVersion) && null != newVersion && new Version(@"3.1.35.81") >= new Version(oldVersion) && new Version(5, 5) <= newVersion)
                {
                    throw new Common.Exceptions.ExceptionWithHyperLink(@"Your version of MetaServer (" + oldVersion + @") requires version 3.0 of the Searchable PDF module.", @"Download 3.0 installer", @"https://www.dorrenia.example/downloads/DorreNia_Windows_MetaServer_-_Searchable_PDF_3.0.exe");
                }

                // An existing application folder that has no tessdata\script subfolder is deleted,
                // so that older layout is replaced rather than merged into.
                if (Directory.Exists(app) && !Directory.Exists(tessdata)) Utilities.DeleteDirectory(app);

                // When no executable name was packaged, the registry InstallLocation for the
                // application id is used instead. An empty result, including a failed registry
                // read, throws below.
                var exe = string.IsNullOrEmpty(m_ApplicationExe) ? ApplicationInstallLocation(m_ApplicationId) : Path.Combine(app, m_ApplicationExe);

                if (string.IsNullOrEmpty(exe)) throw new Exception(@"MetaServer - Searchable PDF is not installed on your system.");

                // The record is laid out as follows: the format number, the untagged id and
                // targets, the optional SP, SC and LG blocks, then XX.
                writer.Write(2000);

                writer.Write(m_ApplicationId);
                writer.Write(m_ApplicationTargets);

                if (m_IncludeApplication)
                {
                    var SP = Path.Combine(folder, @"SP");

                    if (selected[0])
                    {
                        // result is true only when the application itself is copied. An install of
                        // scripts or languages alone returns false, even though files are copied.
                        result = true;
                        Utilities.CopyDirectory(SP, app, null);
                        Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, exe);

                        writer.Write(@"SP");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                    }
                }

                // The scripts start at index 1 when the application is included, and at index 0
                // otherwise.
                var offset = m_IncludeApplication ? 1 : 0;

                // Script files go into tessdata\script, while the language files and required
                // files go into the tessdata root.
                Utilities.CreateDirectory(tessdata);

                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Programs\SearchablePdf\tessdata");

                Utilities.CreateDirectory(root);

                var RQ = Path.Combine(folder, @"RQ");
                // The required files are copied on every run, whatever was selected. If the RQ
                // folder is missing, Directory.GetFiles throws.
                foreach (var requiredFile in Directory.GetFiles(RQ, @"*.*", SearchOption.TopDirectoryOnly))
                {
                    var file = Path.GetFileName(requiredFile);
                    Utilities.CopyFile(requiredFile, Path.Combine(root, file), Utilities.CopyMode.Overwrite, true);
                }

                // Keeps the scripts whose slot is selected. For example, with the application and
                // scripts [A, B], script B is read from selected[2].
                var scripts = m_Scripts.Where((t, index) => selected[index + offset]).ToArray();
                var SC = Path.Combine(folder, @"SC");
                foreach (var script in scripts)
                    foreach (var sourceFile in Directory.GetFiles(SC, @"*.*", SearchOption.TopDirectoryOnly))
                    {
                        var file = Path.GetFileName(sourceFile);
                        // Matching is by name plus a dot, so script "Latin" picks up "Latin.dat"
                        // but not "LatinExt.dat".
                        if (file.StartsWith(script + @"."))
                            Utilities.CopyFile(sourceFile, Path.Combine(tessdata, file), Utilities.CopyMode.Overwrite, true);
                    }

                // The block is written only when at least one script was chosen. Otherwise,
                // reading the record back leaves the empty default.
                if (0 < scripts.Length)
                {
                    writer.Write(@"SC");
                    writer.Write(scripts);
                }
                // The language items follow all the script items, chosen or not.
                offset += m_Scripts.Length;

                // For example, with the application, 2 scripts and languages [x, y], language y is
                // read from selected[1 + 2 + 1], which is selected[4].
                var languages = m_Languages.Where((t, index) => selected[index + offset]).ToArray();
                var LG = Path.Combine(folder, @"LG");
                foreach (var language in languages)
                    foreach (var sourceFile in Directory.GetFiles(LG, @"*.*", SearchOption.TopDirectoryOnly))
                    {
                        var file = Path.GetFileName(sourceFile);
                        if (file.StartsWith(language + @"."))
                            Utilities.CopyFile(sourceFile, Path.Combine(root, file), Utilities.CopyMode.Overwrite, true);
                    }

                if (0 < languages.Length)
                {
                    writer.Write(@"LG");
                    writer.Write(languages);
                }

                writer.Write(@"XX");
            }
            else throw new Exception(@"Install '" + Label + @"': Unexpected version.");
            return result;
        }
        /// <summary>
        /// Returns the InstallLocation registry value for the id. Any exception during the lookup
        /// yields an empty string.
        /// </summary>
        internal static string ApplicationInstallLocation(string id)
        {
            try
            {
                return Utilities.RegistryValue(@"SOFTWARE\DorreNia\" + id, @"InstallLocation");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the same lookup as ApplicationInstallLocation but reads the Version value. Failures
        /// yield an empty string.
        /// </summary>
        internal static string ApplicationVersion(string id)
        {
            try
            {
                return Utilities.RegistryValue(@"SOFTWARE\DorreNia\" + id, @"Version");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private readonly int m_InstallVersion;
        /// <summary>
        /// This field decides whether index 0 belongs to the application, which shifts every script
        /// and language index by one.
        /// </summary>
        private readonly bool m_IncludeApplication;
        private readonly string m_ApplicationName, m_ApplicationId, m_ApplicationStringId, m_ApplicationCategory, m_ApplicationExe;
        private readonly string[] m_ApplicationTargets;
        private readonly string[] m_Scripts, m_Languages;
        private readonly string m_Version;
    }
}
