/*
 * Installs job and batch folders into the host data store from parallel job-name and batch-name
 * arrays. An empty batch name marks a job entry; a non-empty one marks a batch inside the named
 * job. Deserialize reads targets, a version string and both arrays, and the constructor rejects a
 * 3.2 or 3.3 package on a detected 3.1 host. Install picks the jobs and batches roots by
 * installation type, copies selected entries and patches job files with the batches path and UI
 * language. It records the installed names as JN and BN blocks, while client installations write
 * an empty record and return at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Installer.Modules
{
    public class KxpJobsBatches : IModule
    {
        public Guid TypeId { get { return new Guid("{C82F1F86-E779-4877-AE1A-20B65FB20DAE}"); } }
        public String Label { get { return "Express,Jobs and Batches"; } }
        public String Category { get { return "Module"; } }
        /// <summary>
        /// Count comes from the batch names; the job names array is indexed alongside and must be
        /// at least as long.
        /// </summary>
        public Int32 Count { get { return m_BatchNames.Length; } }
        
        public String[][] Description
        {
            get
            {
                return new String[][] 
                {
                    new String[] { m_BatchNames.Length.ToString() + " " + (1 == m_BatchNames.Length ? "Kofax Express job/batch" : "Kofax Express jobs/batches") },
                    m_BatchNames.Select((batchName, index) => m_JobNames[index] + (String.IsNullOrEmpty(batchName) ? "" : ", " + batchName)).ToArray()
                };
            }
        }

        /// <summary>
        /// Every entry reports the first target, so m_Targets must be non-empty whenever entries
        /// exist.
        /// </summary>
        public String[] Targets { get { return m_BatchNames.Select(batchName => m_Targets[0]).ToArray(); } }

        readonly Int32 m_InstallVersion;
        readonly String[] m_Targets = new String[0];
        readonly String m_ExpressVersion = String.Empty;
        readonly String[] m_JobNames = new String[0];
        readonly String[] m_BatchNames = new String[0];

        public KxpJobsBatches(
            )
        {
        }
        
        public KxpJobsBatches(
            Int32 installVersion,
            String[] targets,
            String expressVersion,
            String[] jobNames,
            String[] batchNames
            )
        {
            m_InstallVersion = installVersion;

            m_Targets = targets;
            // The check runs at construction, so a mismatch fails during Deserialize. Example:
            // package "3.2" on detected "3.1" throws, while package "3.1" passes on any host.
            if (("3.3" == expressVersion || "3.2" == expressVersion) && "3.1" == Installer.Common.Utilities.ExpressVer())
            {
                throw new Exception(String.Format("Cannot install: Kofax Express {0} expected, but {1} detected.\r\n\r\nPlease upgrade to Kofax Express {0}.", expressVersion, Installer.Common.Utilities.ExpressVer()));
            }
            m_ExpressVersion = expressVersion;

            m_JobNames = jobNames;
            m_BatchNames = batchNames;
        }

        public Installer.Common.ISerializable Deserialize(
            Installer.Common.TextDeserializer reader
            )
        {
            if (1000 == reader.ReadInt32())
            {
                // C# evaluates arguments left to right, so the record is read as targets, version,
                // job names, then batch names.
                return new KxpJobsBatches(1000, reader.ReadArrayString(), reader.ReadString(), reader.ReadArrayString(), reader.ReadArrayString());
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
            Boolean demoFiles
            )
        {
            // Entries are preselected only when demo files are requested.
            return Enumerable.Range(0, Count).Select(selected => demoFiles).ToArray();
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
            // This runs before the version check and reports success with a bare 2000/XX record,
            // though nothing was copied.
            if (Installer.Common.Utilities.ExpressInstallationType.Client == Installer.Common.Utilities.ExpressType)
            {
                // this product are not installed for clients
                // because job/batches are dinamically generated requesting it from the server
                // so, print success and exit method
                writer.Write(2000);
                writer.Write("XX");
                return true;
            }
            Boolean installed = false;
            if (m_InstallVersion == 1000)
            {
                if (!Directory.Exists(expressBin))
                {
                    throw new Exception("Kofax Express is not installed.");
                }
                if (!Directory.Exists(expressDb))
                {
                    throw new Exception("Unable to find the Kofax Express database folder.");
                }
                if (!Installer.Common.Utilities.AnyValidTarget(m_Targets, true))
                {
                    throw new Exception("Express Jobs/Batches: no valid target application installed, expecting " + String.Join("; ", m_Targets));
                }
                if (Process.GetProcessesByName("KofaxExpress").Length != 0)
                {
                    throw new Exception("Please close Kofax Express and try again.");
                }
                String commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The profile lives in a per-version folder under CommonApplicationData; its
                // LastUILanguage node supplies the language patched into job profiles, defaulting
                // to en-US.
                String appProfilePath = Path.Combine(Path.Combine(commonAppData, "Kofax\\Kofax Express " + Installer.Common.Utilities.ExpressVer()), "App.AppProfile");
                if (!File.Exists(appProfilePath))
                {
                    throw new Exception("Make sure you have started Kofax Express at least once, before installing this DorreNia product.\r\nCould not find file " + appProfilePath);
                }
                String expressLanguage = Installer.Common.Utilities.XmlGetNodeValue(appProfilePath, "/SerializedRoot/AppSettings/Members/LastUILanguage", "en-US");
                String jobsPath;
                String batchesPath;
                // StandAlone keeps jobs and batches in the per-version CommonApplicationData
                // folder, and Server keeps them in the database folder.
                switch (Installer.Common.Utilities.ExpressType)
                {
                    case Installer.Common.Utilities.ExpressInstallationType.StandAlone:
                        jobsPath = Path.Combine(commonAppData, "Kofax\\Kofax Express " + Installer.Common.Utilities.ExpressVer() + "\\Jobs");
                        batchesPath = Path.Combine(commonAppData, "Kofax\\Kofax Express " + Installer.Common.Utilities.ExpressVer() + "\\Batches");
                        break;
                    case Installer.Common.Utilities.ExpressInstallationType.Server:
                        jobsPath = Path.Combine(expressDb, "Jobs");
                        batchesPath = Path.Combine(expressDb, "Batches");
                        break;
                    case Installer.Common.Utilities.ExpressInstallationType.Client:
                        // never supposed to be here. It was attempted to be installed for a client
                        return false;
                    default:
                        throw new Exception("Unexpected Express installation type");
                }
                // Only the jobs root must already exist; batch copies create their own folders.
                if (!Directory.Exists(jobsPath))
                {
                    throw new Exception("Kofax Express is not installed, unable to install Express jobs or batches.");
                }

                var jobNames = new System.Collections.Generic.List<String>();
                var batchJobNames = new System.Collections.Generic.List<String>();
                var batches = new System.Collections.Generic.List<String>();

                // selected and the batch names are indexed by the same position as the job names.
                for (Int32 i = 0; i < m_JobNames.Length; ++i)
                {
                    if (selected[i])
                    {
                        installed = true;
                        String jobName = m_JobNames[i];
                        String batchName = m_BatchNames[i];
                        if (String.IsNullOrEmpty(batchName))
                        {
                            // install job
                            jobNames.Add(jobName);
                            String jobFolder = Path.Combine(jobsPath, jobName);
                            // An existing job of the same name is removed first, so the package
                            // copy replaces it wholesale.
                            Installer.Common.Utilities.DeleteDirectory(jobFolder);
                            Installer.Common.Utilities.CopyDirectory(Path.Combine(Path.Combine(folder, "Jobs"), jobName), jobFolder, null);

                            // Only files directly inside the job's D subfolder are patched.
                            foreach (String file in Directory.GetFiles(Path.Combine(jobFolder, "D"), "*.*", SearchOption.TopDirectoryOnly))
                            {
                                PatchJobFile(file, batchesPath, expressLanguage);
                            }
                        }
                        else
                        {
                            // we cant install a batch which job does not exist
                            if (!File.Exists(Path.Combine(Path.Combine(Path.Combine(jobsPath, jobName), "D"), "Job.JobHeader")))
                            {
                                if (!silent)
                                {
                                    MessageBox.Show("Unable to install batch '" + batchName + "',\n\njob '" + jobName + "' does not exist.", "Warning");
                                }
                                // Only this batch is skipped, with no warning when silent.
                                continue;
                            }

                            // install batch
                            batchJobNames.Add(jobName);
                            // batchJobNames and batches grow in step, so the BN block pairs each
                            // batch with its job by index.
                            batches.Add(batchName);
                            // Batches are stored as batches root, then job name, then batch name.
                            String batchPath = Path.Combine(Path.Combine(batchesPath, jobName), batchName);
                            Installer.Common.Utilities.DeleteDirectory(batchPath);
                            Installer.Common.Utilities.CopyDirectory(Path.Combine(Path.Combine(Path.Combine(folder, "Batches"), jobName), batchName), batchPath, null);
                        }
                    }
                }

                writer.Write(2000);
                // JN is written only when a job was installed; BN carries two parallel arrays of
                // job names and batch names.
                if (0 < jobNames.Count)
                {
                    writer.Write("JN");
                    writer.Write(jobNames.ToArray());
                }
                if (0 < batches.Count)
                {
                    writer.Write("BN");
                    writer.Write(batchJobNames.ToArray());
                    writer.Write(batches.ToArray());
                }
                writer.Write("XX");
            }
            else
            {
                throw new Exception("Install '" + Label + "': Unexpected version.");
            }

            // True when any entry was selected, even if every selected batch was then skipped.
            return installed;
        }

        /// <summary>
        /// Dispatch is by case-sensitive extension. A job header gets the batches path, a job
        /// profile gets the UI language, and a scanner profile goes on to the version-specific
        /// cleanup. Any other file is left untouched.
        /// </summary>
        static void PatchJobFile(
            String fileName,
            String batchPath,
            String expressLanguage
            )
        {
            String extension = Path.GetExtension(fileName);

            switch (extension)
            {
                case ".JobHeader":
                    Installer.Common.Utilities.XmlSetNodeValue(fileName, "/SerializedRoot/JobHeader/Members/JobsBatchesPath", batchPath);
                    return;
                case ".JobProfile":
                    Installer.Common.Utilities.XmlSetNodeValue(fileName, "/SerializedRoot/JobProfile/Members/Language", expressLanguage);
                    return;
                case ".ScannerProfile":
                    break;
                default:
                    return;
            }

            String[] expressVersion = Installer.Common.Utilities.ExpressVersion().Split('.');
            if ("3" == expressVersion[0] && "1" == expressVersion[1])
            {
                // Each listed controller state is removed from every scan-settings item in the
                // profile.
                String[] controllerStatesNotInExpress31 = new String[] { "DeskewContent", "DeskewEdges", "EdgeFill", "Halftone", "HalftoneDensity", "MergeSides" };
                foreach (String state in controllerStatesNotInExpress31)
                {
                    Installer.Common.Utilities.XmlRemoveNode(fileName, "/SerializedRoot/JobScanSettings/Members/JobScanSettings/Members/ScanSettingsList/Items", "/Members/ScanSettingsControllerStates/" + state);
                }
            }
        }
    }
}
