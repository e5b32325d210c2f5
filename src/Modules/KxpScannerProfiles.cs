/*
 * Installs scanner profile files from the package's SP folder into the scanning application's
 * profile folders and records which ones were installed. An instance comes either from the
 * argument constructor, which rejects a 3.2 or 3.3 package when version 3.1 is detected, or from
 * Deserialize, which reads a V1000 record. Install checks the environment and picks one or two
 * destination folders from the installation type. It copies each selected profile and its
 * capabilities file through CopyProfile, and PatchProfile then strips some settings on 3.1. It
 * ends by writing a V2000 record that lists the saved names and closes with the XX tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Installer.Common;
using Installer.Properties;
using System.Windows.Forms;

namespace Installer.Modules
{
    public class KxpScannerProfiles : IModule, ISerializable
    {
        //*****************************************************************
        #region Public Members

        public Guid TypeId
        {
            get { return new Guid("{717960A2-6269-40C2-8F96-1A321A27E290}"); }
        }

        public string Label
        {
            get { return "Express,Scanner Profiles"; }
        }

        public string Category
        {
            get { return "Module"; }
        }

        public int Count
        {
            // Count is the number of profiles; Selection and the selected array given to Install
            // are indexed in the same order as m_ProfileNames.
            get { return m_ProfileNames.Length; }
        }

        public string[][] Description
        {
            get
            {
                // The first row is a one-line summary with the profile count, worded in the
                // singular only when there is exactly one profile; the second row is the profile
                // names themselves.
                return new string[][]
                {
                    new string[]{m_ProfileNames.Length.ToString() + " " + ((1 == m_ProfileNames.Length) ? @"Kofax Express scanner profile" : @"Kofax Express scanner profiles")},
                    m_ProfileNames
                };
            }
        }

        public string[] Targets
        {
            // Yields one entry per profile, each being the first configured target; for example,
            // three profiles with targets {A, B} give {A, A, A}.
            get { return m_ProfileNames.Select<string, string>(profileName => { return m_Targets[0]; }).ToArray(); }
        }

        public KxpScannerProfiles()
        {
        }

        /// <summary>
        /// Format version this instance was built for; Install proceeds only when it equals V1000
        /// and throws otherwise.
        /// </summary>
        private readonly int m_InstallVersion;

        /// <summary>
        /// These fields default to empty, so an instance made with the parameterless constructor
        /// reports a Count of 0 and an empty name list.
        /// </summary>
        private readonly string[] m_Targets = new string[0];
        private readonly string m_ExpressVersion = string.Empty;
        private readonly string[] m_ProfileNames = new string[0];

        /// <summary>
        /// V1000 is the record format Deserialize reads and Install requires; V2000 is the version
        /// number Install writes at the head of its record.
        /// </summary>
        private enum Version
        {
            V1000 = 1000,
            V2000 = 2000,
        }

        public KxpScannerProfiles(int installVersion, string[] targets, string expressVersion, string[] profileNames)
        {
            m_InstallVersion = installVersion;
            m_Targets = targets;
            // The package is rejected only when it names 3.2 or 3.3 while the detected
            // installation reports 3.1; for example, "3.3" with a detected "3.1" throws, while a
            // "3.1" package is accepted on any system.
            if ( ((@"3.3" == expressVersion) || (@"3.2" == expressVersion)) && (@"3.1" == Utilities.ExpressVer()) )
            {
                throw new Exception(string.Format("Cannot install: Kofax Express {0} expected, but {1} detected.\r\n\r\nPlease upgrade to Kofax Express {0}.", expressVersion, Utilities.ExpressVer()));
            }
            m_ExpressVersion = expressVersion;
            m_ProfileNames = profileNames;
        }

        public ISerializable Deserialize(TextDeserializer reader)
        {
            // Reads the leading version and accepts only 1000, then the targets array, the
            // package's version string and the profile names, in that order. The constructor's
            // version check runs here too.
            if ((int)Version.V1000 == reader.ReadInt32())
            {
                return new KxpScannerProfiles(
                    (int)Version.V1000,
                    reader.ReadArrayString(),
                    reader.ReadString(),
                    reader.ReadArrayString());
            }
            throw new Exception(@"Deserialization: Unexpected version.");
        }

        public void Serialize(TextSerializer writer)
        {
            throw new Exception();
        }

        public bool[] Selection(bool demoFiles)
        {
            // One entry per profile, each set to demoFiles, so profiles are preselected only when
            // demo files are requested.
            return Enumerable.Range(0, Count).Select<int, bool>(selected => { return demoFiles; }).ToArray();
        }

        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks,
            out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            // Becomes true only once at least one selected profile has been copied.
            bool result = false;
            warnings = new string[0];
            postInstallers = new Tuple<string, string>[0];

            //Express Client does not share the scanner profiles from server, each client have their own profiles.
            if (Utilities.ExpressInstallationType.Client == Utilities.ExpressType)
            {
                // A client install writes only the version and the closing tag, with no SP
                // section, and reports success without touching any files.
                writer.Write((int)Version.V2000);
                writer.Write(@"XX");
                return true;
            }

            // all installer versions must be supported here for uninstallation to work.

            if ((int)Version.V1000 == m_InstallVersion)
            {
                // The preconditions are checked in order, and the first one that fails throws
                // before any file is copied or any record is written.
                if (false == Directory.Exists(expressBin))
                {
                    throw new Exception("Kofax Express is not installed.");
                }
                if (false == Directory.Exists(expressDb))
                {
                    throw new Exception("Unable to find the Kofax Express database folder.");
                }
                if (false == Utilities.AnyValidTarget(m_Targets, true))
                {
                    throw new Exception("Express Scanner Profiles: no valid target application installed, expecting " + string.Join(@"; ", m_Targets));
                }
                // Installation is refused while any process with this name is running.
                if (0 != Process.GetProcessesByName("KofaxExpress").Length)
                {
                    throw new Exception("Please close Kofax Express and try again.");
                }

                string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                List<string> dest = new List<string>();
                // A stand-alone install has one destination under common application data. A
                // server install has the database folder first and then that same common-data
                // folder, so each profile is copied twice.
                switch (Utilities.ExpressType)
                {
                    case Utilities.ExpressInstallationType.StandAlone:
                        dest.Add(Path.Combine(commonApplicationData, @"Kofax\Kofax Express " + Utilities.ExpressVer() + @"\Scanners\Profiles"));
                        break;
                    case Utilities.ExpressInstallationType.Server:
                        dest.Add(Path.Combine(expressDb, @"Scanners\Profiles"));
                        dest.Add(Path.Combine(commonApplicationData, @"Kofax\Kofax Express " + Utilities.ExpressVer() + @"\Scanners\Profiles"));
                        break;
                    case Utilities.ExpressInstallationType.Client:
                        return false;
                    default:
                        throw new Exception("Unexpected Express installation type");
                }

                List<string> saved = new List<string>();

                // Only dest[0] is checked. When it is missing, a warning is shown unless silent,
                // nothing is copied, and the record with an empty name list is still written and
                // false returned.
                if (false == Directory.Exists(dest[0]))
                {
                    if (false == silent)
                    {
                        MessageBox.Show("Unable to install Express scanner profiles,\n\nKofax Express is not installed.", "Warning");
                    }
                }
                else
                {
                    for (int i = 0; i < m_ProfileNames.Length; ++i)
                    {
                        // selected runs parallel to m_ProfileNames, so it must be at least as long
                        // as the profile list.
                        if (selected[i])
                        {
                            result = true;
                            string profileName = m_ProfileNames[i];
                            saved.Add(profileName);
                            foreach (string dir in dest)
                            {
                                // The source is folder\SP\<profile name>, and the copy keeps the
                                // same file name in each destination folder. PatchProfile then
                                // edits the copy, never the package file.
                                string destFile = Path.Combine(dir, profileName);
                                CopyProfile(
                                    Path.Combine(Path.Combine(folder, "SP"), profileName),
                                    destFile);
                                PatchProfile(destFile);
                            }
                        }
                    }
                }

                // The record is version 2000, the SP tag, the array of saved profile names and the
                // XX terminator, written even when no profile was copied.
                writer.Write((int)Version.V2000);
                writer.Write(@"SP");
                writer.Write(saved.ToArray());
                writer.Write(@"XX");
            }
            else
            {
                throw new Exception(@"Install '" + Label + @"': Unexpected version.");
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Overwrites the destination profile, then reads ScannerName from the source profile's
        /// XML, using an empty default. Unless that name is empty or equals FolderScan
        /// (case-insensitive), &lt;name&gt;.ScannerCapabilities is copied from beside the source to
        /// beside the destination, but only if that file exists. For example, ScannerName "X"
        /// copies SP\X.ScannerCapabilities.
        /// </summary>
        internal static void CopyProfile(string profileFileName, string profileDestinationFileName)
        {
            Utilities.CopyFile(profileFileName, profileDestinationFileName, Utilities.CopyMode.Overwrite);
            //Also install the Smart Scanner capabilities file next to the installed profile
            //(based on scanner name from the profile file itself).
            //
            //KxpScannerCapabilities\ScannerName.ScannerCapabilities         => <Common Application Data>\Kofax\Kofax Express 3.1\Scanners\Profiles\ScannerName.ScannerCapabilities
            //KxpScannerProfiles\SP\UniqueProfileName                        => <Common Application Data>\Kofax\Kofax Express 3.1\Scanners\Profiles\UniqueProfileName
            string scannerNameValue = Utilities.XmlGetNodeValue(profileFileName, @"/SerializedRoot/ScanSettings/Members/ScannerName", @"");
            if (!string.IsNullOrEmpty(scannerNameValue) && 
                0 != string.Compare(scannerNameValue, @"FolderScan", StringComparison.CurrentCultureIgnoreCase))
            {
                string sourceScannerCapabilities = Path.Combine(Path.GetDirectoryName(profileFileName), scannerNameValue + @".ScannerCapabilities");
                string destCapFile = Path.Combine(Path.GetDirectoryName(profileDestinationFileName), scannerNameValue + @".ScannerCapabilities");

                if (File.Exists(sourceScannerCapabilities))
                {
                    Utilities.CopyFile(sourceScannerCapabilities, destCapFile, Utilities.CopyMode.Overwrite);
                }
            }
        }

        private static void PatchProfile(string fileName)
        {
            string[] expressVersion = Utilities.ExpressVersion().Split('.');
            if (@"3" == expressVersion[0] && @"1" == expressVersion[1])
            {
                string[] nodes = new string[]
                {
                    "DeskewContent",
                    "DeskewEdges",
                    "EdgeFill",
                    "Halftone",
                    "HalftoneDensity",
                    "MergeSides"
                };
                // no smart scanner
                foreach (string node in nodes)
                {
                    Utilities.XmlRemoveNode(fileName, @"/SerializedRoot/ScanSettings/Members/ScanSettingsControllerStates/" + node);
                }
            }
        }
    }
}
