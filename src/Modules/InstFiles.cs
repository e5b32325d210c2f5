/*
 * Installs a list of InstFile entries as one module. Deserialize builds the list from a
 * version-1000 block, and that version is kept for Install to check. Description and Selection
 * supply the text and default choices for the user interface. Install copies each selected entry's
 * staged copy, named by its index under the given folder, into the directory evaluated from its
 * Destination1. InstallFile then optionally registers the copied file as an ODBC data source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.Common;
using Installer.Evaluate.Destination;

namespace Installer.Modules
{
    public class InstFiles : IModule, ISerializable
    {
        private readonly int m_InstallVersion;
        /// <summary>
        /// Null in an instance made with the parameterless constructor; only Deserialize fills it.
        /// </summary>
        internal readonly InstFile[] m_Files;

        public Guid TypeId
        {
            get { return new Guid("{FB228DB0-2689-45D9-A13C-1E214253F4DB}"); }
        }
        public string Label
        {
            get { return "Windows,Files"; }
        }

        public string Category
        {
            get { return "Module"; }
        }
        public int Count
        {
            get { return m_Files.Length; }
        }
        /// <summary>
        /// Returns two arrays: a one-line count such as "1 file" or "3 files", then one line per
        /// entry. For example, Source "C:\src\data.mdb" with OdbcDsn set and a destination that
        /// evaluates to "D:\Data" gives "data.mdb with ODBC DSN in D:\Data".
        /// </summary>
        public string[][] Description
        {
            get
            {
                var description = new List<string>();
                foreach (var file in m_Files)
                {
                    var directories = new List<string>();
                    // Only Destination1 is wrapped, so at most one directory results; an empty
                    // evaluation leaves the line ending in " in ".
                    foreach (var directory in new[] { file.Destination1 }.
                        Select(destination => new EvaluateDestination(destination, CreateInstaller.Common.EvaluateText.Syntax.WindowsPath)).
                        Select(evaluateDestination => evaluateDestination.Evaluate(Utilities.UserName, Utilities.ComputerName)).
                        Where(directory => !string.IsNullOrEmpty(directory)))
                    {
                        directories.Add(directory);
                    }

                    description.Add(Path.GetFileName(file.Source) + (file.OdbcDsn ? " with ODBC DSN" : "") + " in " + string.Join(" and ", directories));
                }

                return new[]
                {
                    new[]
                    {
                        m_Files.Length + " " + (1 == m_Files.Length ? "file" : "files")
                    },
                    description.ToArray(),
                };
            }
        }
        public string[] Targets
        {
            get { return m_Files.Select(file => "").ToArray(); }
        }

        public InstFiles()
        {
        }

        public InstFiles(int installVersion, InstFile[] files)
        {
            m_InstallVersion = installVersion;
            m_Files = files;
        }

        /// <summary>
        /// The count of entries precedes the entries, and each is read by InstFile.Deserialize in
        /// turn.
        /// </summary>
        public ISerializable Deserialize(TextDeserializer reader)
        {
            if (1000 == reader.ReadInt32())
            {
                int files = reader.ReadInt32();
                InstFile[] installFiles = new InstFile[files];
                for (int i = 0; i < files; ++i)
                    installFiles[i] = InstFile.Deserialize(reader);
                return new InstFiles(1000, installFiles);
            }
            throw new Exception("Deserialization: Unexpected version.");
        }

        public void Serialize(TextSerializer writer)
        {
            throw new Exception();
        }

        /// <summary>
        /// Every entry starts with the same choice, the includeDemoFiles flag.
        /// </summary>
        public bool[] Selection(bool includeDemoFiles)
        {
            return Enumerable.Range(0, Count).Select(selected => includeDemoFiles).ToArray();
        }
        /// <summary>
        /// selected is indexed in parallel with m_Files and must be at least as long. The result is
        /// true when any entry was selected, even if no file was copied. warnings and
        /// postInstallers are always returned empty.
        /// </summary>
        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            bool install = false;
            warnings = new string[0];
            postInstallers = new Tuple<string, string>[0];
            if (1000 == m_InstallVersion)
            {
                // The marker 2000 is written to writer before any entry is handled.
                writer.Write(2000);
                for (int i = 0; i < m_Files.Length; ++i)
                {
                    if (selected[i])
                    {
                        install = true;
                        var installFile = m_Files[i];
                        // The staged copy is named by the entry's index, for example folder\2 for
                        // the third entry, while the target keeps the file name of Source.
                        var source = Path.Combine(folder, i.ToString());
                        foreach (var directory in new[] { installFile.Destination1 }
                            .Select(destination => new EvaluateDestination(destination, CreateInstaller.Common.EvaluateText.Syntax.WindowsPath))
                            .Select(evaluateDestination => evaluateDestination.Evaluate(Utilities.UserName, Utilities.ComputerName))
                            .Where(fileName => !string.IsNullOrEmpty(fileName)))
                        {
                            var target = Path.Combine(directory, Path.GetFileName(m_Files[i].Source));
                            // Copies when the target is missing, or when it exists and Error is
                            // Replace; with Continue, an existing target is left alone.
                            if (!File.Exists(target) || (File.Exists(target) && InstFile.ErrorMode.Replace == installFile.Error))
                                InstallFile(source, target, installFile.OdbcDsn);
                        }
                    }
                }
            }
            else
                throw new Exception("Install '" + Label + "': Unexpected version.");
            return install;
        }

        /// <summary>
        /// Copies with overwrite. When odbcDsn is set, it passes the target to Odbc.Add only for
        /// the five listed extensions, compared in lower case, so "Sales.XLSX" qualifies.
        /// </summary>
        internal static void InstallFile(string source, string fileName, bool odbcDsn)
        {
            Utilities.CopyFile(source, fileName, Utilities.CopyMode.Overwrite, true);
            if (odbcDsn)
            {
                var extension = string.Empty;
                // If Path.GetExtension throws, the catch leaves extension empty, so the file is
                // copied but not registered.
                try
                {
                    extension = Path.GetExtension(fileName).ToLower();
                }
                catch (System.Exception)
                {
                }
                if (".accdb" == extension || ".mdb" == extension || ".sqlite" == extension || ".xls" == extension || ".xlsx" == extension)
                    Odbc.Add(fileName);
            }
        }
    }
}
