/*
 * Installs a server application package together with its workflows, databases, tasks and
 * resources, and writes a record of what it installed. Deserialize reads the package manifest into
 * an immutable instance. Count, Description and Selection all use one flat slot order: the
 * application (if present), then workflows, databases, tasks and resources. Install walks that
 * order with a running offset into the selected array. Install stops the running service, copies
 * the selected items, keeps existing workflow and task GUIDs, rewrites resource GUIDs inside the
 * workflow and task files it just copied, writes a record that opens with 2000 and closes with
 * "XX", and then restarts the service. The static m_MetaServerRunning flag is shared by every
 * instance and carries state from one Install call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AssemblyName = System.Reflection.AssemblyName;
using File = System.IO.File;
using IOPath = System.IO.Path;
using Directory = System.IO.Directory;
using System.Windows.Forms;
using Environment = System.Environment;
using Process = System.Diagnostics.Process;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;
using Utilities = Installer.Common.Utilities;

namespace Installer.Modules
{
    /// <summary>
    /// The parameterless constructor acts as a prototype: Deserialize is called on it and returns a
    /// new, fully populated instance.
    /// </summary>
    public class WinMetaServerServer : Common.ISerializable, IModule
    {
        /// <summary>
        /// Manifest format version. Both Deserialize and Install accept only 1000.
        /// </summary>
        private readonly int m_InstallVersion;

        /// <summary>
        /// When true, slot 0 of Selection and of the selected array is the application, and every
        /// other item's slot index shifts up by one.
        /// </summary>
        private readonly bool m_IncludeApplication;
        private readonly string m_ApplicationName;
        private readonly string m_ApplicationId;
        private readonly string m_ApplicationStringId;
        private readonly string m_ApplicationCategory;
        private readonly string m_ApplicationExe;
        /// <summary>
        /// Written back unchanged to the install record and passed to RegisterProduct. Targets
        /// repeats its first element.
        /// </summary>
        private readonly string[] m_ApplicationTargets;

        private readonly string[] m_WorkflowNames;
        private readonly string[] m_TaskNames;
        private readonly string[] m_ResourceNames;
        private readonly ServerDatabase[] m_Databases;
        /// <summary>
        /// Parsed with System.Version, so it must be a dotted numeric string when versions are
        /// compared. Deserialize leaves it null when no MS, WF or TK section appears, and the last
        /// such section read sets it.
        /// </summary>
        private readonly string m_Version;

        /// <summary>
        /// Static, so it is shared across instances and calls. Once a "MetaService" process has
        /// been seen it stays true until an Install finds the executable missing. It decides
        /// whether Install stops the service first and starts it again at the end.
        /// </summary>
        private static bool m_MetaServerRunning = false;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1,
            IntPtr dwItem2);

        /// <summary>
        /// Sends an association-changed notice with no item identifiers, so the shell refreshes its
        /// icons after the shortcuts below are recreated.
        /// </summary>
        private void RefreshDesktop()
        {
            SHChangeNotify((uint) ShChangeNotifyEvent.AssocChanged, (uint) ShChangeNotifyFlag.IdList, IntPtr.Zero,
                IntPtr.Zero);
        }

        /// <summary>
        /// Holds only the event value that RefreshDesktop passes to SHChangeNotify.
        /// </summary>
        public enum ShChangeNotifyEvent
        {
            AssocChanged = 0x08000000,
        }

        /// <summary>
        /// Holds only the flag value that RefreshDesktop passes to SHChangeNotify.
        /// </summary>
        public enum ShChangeNotifyFlag
        {
            IdList = 0x0000,
        }

        /// <summary>
        /// Builds a new Guid on every call, but its value is constant, so it identifies this module
        /// type.
        /// </summary>
        public Guid TypeId { get { return new Guid("{80EFBAF5-0D50-40A7-9898-9C15A67D3735}"); } }
        public string Label { get { return "Windows,Applications"; } }

        /// <summary>
        /// Software component category.
        /// </summary>
        public string Category { get { return "Module"; } }
        /// <summary>
        /// Total slot count. For example, the application plus 2 workflows, 1 database, 0 tasks and
        /// 3 resources gives 1 + 2 + 1 + 0 + 3 = 7.
        /// </summary>
        public int Count { get { return (m_IncludeApplication ? 1 : 0) + m_WorkflowNames.Length + m_TaskNames.Length + m_ResourceNames.Length + m_Databases.Length; } }
        /// <summary>
        /// Element [0] holds a single summary line. Element [1] holds one line per slot, in the
        /// same order Install indexes selected.
        /// </summary>
        public string[][] Description
        {
            get
            {
                List<string> packageDescription = new List<string>();
                if (m_IncludeApplication)
                    packageDescription.Add("Application");
                packageDescription.AddRange(from workflowName in m_WorkflowNames select "Workflow: " + workflowName);
                packageDescription.AddRange(from database in m_Databases select "Database: " + database.Name + (database.Odbc ? " (create ODBC DSN)" : "") + (database.Overwrite ? " (overwrite target)" : ""));
                packageDescription.AddRange(from taskName in m_TaskNames select "Task: " + taskName);
                packageDescription.AddRange(from resourceName in m_ResourceNames select "Resource: " + resourceName);
                // A noun is singular only when its count is exactly 1. For example, with no
                // application, 2 workflows, 1 database and no tasks or resources, the summary
                // reads "2 workflows 1 database 0 tasks 0 resources".
                return new[]
                {
                    new[]
                    {
                        (m_IncludeApplication ? m_ApplicationName + ", " : "")
                            + m_WorkflowNames.Length + " " + (1 == m_WorkflowNames.Length ? "workflow" : "workflows")
                            + " " + m_Databases.Length + " " + (1 == m_Databases.Length ? "database" : "databases")
                            + " " + m_TaskNames.Length + " " + (1 == m_TaskNames.Length ? "task" : "tasks")
                            + " " + m_ResourceNames.Length + " " + (1 == m_ResourceNames.Length ? "resource" : "resources")
                    },
                    packageDescription.ToArray()
                };
            }
        }
        /// <summary>
        /// Returns one entry per line of Description[1], so Count entries in all, and each entry is
        /// m_ApplicationTargets[0]. When Count is above zero, that array needs at least one
        /// element.
        /// </summary>
        public string[] Targets
        {
            get
            {
                return (from description in Description[1]
                    select m_ApplicationTargets[0]).ToArray();
            }
        }

        public WinMetaServerServer()
        {
        }

        public WinMetaServerServer(int installVersion, bool includeApplication, string applicationName, string applicationId, string applicationStringId, string applicationCategory, string applicationExe, string[] applicationTargets, string[] workflowNames, string[] taskNames, string[] resourceNames, ServerDatabase[] databases, string version)
        {
            m_InstallVersion = installVersion;
            m_IncludeApplication = includeApplication;
            m_ApplicationName = applicationName;
            m_ApplicationId = applicationId;
            m_ApplicationStringId = applicationStringId;
            m_ApplicationCategory = applicationCategory;
            m_ApplicationExe = applicationExe;
            m_ApplicationTargets = applicationTargets;

            m_WorkflowNames = workflowNames;
            m_TaskNames = taskNames;
            m_ResourceNames = resourceNames;
            m_Databases = databases;
            m_Version = version;
        }

        /// <summary>
        /// Accepts only format 1000. The application id and the target array are always read first.
        /// Tagged sections then follow until the "XX" tag. A tag that is not listed reads no
        /// payload.
        /// </summary>
        public Common.ISerializable Deserialize(Common.TextDeserializer reader)
        {
            int installVersion = reader.ReadInt32();
            if (1000 == installVersion)
            {
                bool includeApplication = false;
                string applicationName = string.Empty;
                string applicationId = reader.ReadString();
                string applicationStringId = string.Empty;
                string applicationCategory = string.Empty;
                string applicationExe = string.Empty;
                string[] applicationTargets = reader.ReadArrayString();

                string[] workflowNames = new string[0];
                string[] taskNames = new string[0];
                string[] resourceNames = new string[0];
                ServerDatabase[] databases = new ServerDatabase[0];
                string version = null;

                string tag;
                // Each section's fields must appear in exactly the order read below, directly
                // after the tag.
                while ("XX" != (tag = reader.ReadString()))
                {
                    switch (tag)
                    {
                        // Only an MS section turns on includeApplication, which moves every other
                        // item's slot up by one.
                        case "MS":
                            includeApplication = true;
                            applicationName = reader.ReadString();
                            applicationStringId = reader.ReadString();
                            applicationCategory = reader.ReadString();
                            applicationExe = reader.ReadString();
                            version = reader.ReadString();
                            break;

                        // WF and TK sections each overwrite version. When several appear, the last
                        // one read decides it.
                        case "WF":
                            version = reader.ReadString();
                            workflowNames = reader.ReadArrayString();
                            break;

                        // The section body is a count followed by that many serialized databases.
                        case "DB":
                            databases = DeserializeDatabases(reader);
                            break;

                        case "TK":
                            version = reader.ReadString();
                            taskNames = reader.ReadArrayString();
                            break;

                        // Resources carry no version.
                        case "AR":
                            resourceNames = reader.ReadArrayString();
                            break;
                    }
                }

                return new WinMetaServerServer(installVersion, includeApplication, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets
                    , workflowNames, taskNames, resourceNames, databases, version);
            }

            // Any format other than 1000 ends here.
            throw new Exception("Deserialization: Unexpected version.");
        }

        /// <summary>
        /// Reads a count and then each database through its own Deserialize. A count of zero yields
        /// an empty array.
        /// </summary>
        private static ServerDatabase[] DeserializeDatabases(Common.TextDeserializer reader)
        {
            ServerDatabase[] databases = new ServerDatabase[reader.ReadInt32()];
            for (int d = 0; d < databases.Length; ++d)
                databases[d] = (ServerDatabase) new ServerDatabase().Deserialize(reader);
            return databases;
        }

        /// <summary>
        /// Always throws. The record of what was installed is written through the writer that
        /// Install receives.
        /// </summary>
        public void Serialize(Common.TextSerializer writer)
        {
            throw new Exception();
        }

        /// <summary>
        /// Every slot defaults to includeDemoFiles, but the application slot is forced on. For
        /// example, with includeDemoFiles false, an application and 3 workflows, the result is
        /// [true, false, false, false].
        /// </summary>
        public bool[] Selection(bool includeDemoFiles)
        {
            bool[] selection = new bool[Count];
            for (int i = 0; i < selection.Length; ++i)
                selection[i] = includeDemoFiles;
            if (m_IncludeApplication)
                selection[0] = true;
            return selection;
        }

        /// <summary>
        /// Returns true only when application files were actually copied; workflows, databases,
        /// tasks and resources do not affect it. warnings is always empty. postInstallers gets two
        /// entries whenever the application files are copied.
        /// </summary>
        public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin,  string totalAgilityBin,
            Common.TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
        {
            bool didAnything = false;
            warnings = new string[0];
            List<Tuple<string, string>> postInstaller = new List<Tuple<string, string>>();

            if (m_InstallVersion == 1000)
            {
                // Fixed install folder for the application under Program Files.
                string cbFolder = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                    , @"DorreNia\Programs\MetaServer");
                // When the manifest gives no executable name, the InstallLocation registry value
                // for the application id is used as the path. An empty result leads to the throw
                // below.
                string metaServerExe = string.IsNullOrEmpty(m_ApplicationExe) ? ApplicationInstallLocation(m_ApplicationId) : IOPath.Combine(cbFolder, m_ApplicationExe);

                if (string.IsNullOrEmpty(metaServerExe))
                    throw new Exception("MetaServer - Server is not installed on your system.");

                // Processes are queried only while the flag is false, so a true value from an
                // earlier call is kept.
                if (!m_MetaServerRunning)
                    m_MetaServerRunning = Process.GetProcessesByName("MetaService").Length != 0;

                // With no executable on disk there is nothing to stop or restart, so the flag is
                // cleared.
                if (!File.Exists(metaServerExe))
                {
                    m_MetaServerRunning = false;
                }
                else if (!m_IncludeApplication && (m_WorkflowNames.Length != 0 || m_TaskNames.Length != 0))
                {
                    // check versions.
                    Version installingVersion = new Version(m_Version);
                    Version productVersion = AssemblyName.GetAssemblyName(metaServerExe).Version;
                    if (installingVersion > productVersion)
                        throw new Exception("This installer includes workflows or tasks that are not compatible with your current version of MetaServer.\r\n\r\nFirst install the latest version of MetaServer and try again.");
                }

                // The service is stopped before its program files and data are replaced.
                if (m_MetaServerRunning)
                {
                    StopMetaServer(metaServerExe);

                    // MS_Status needs to shut down if it is still running.
                    foreach (Process msStatus in Process.GetProcessesByName("MS_Status"))
                    {
                        msStatus.CloseMainWindow();
                        msStatus.WaitForExit();
                    }
                }

                // Record header: format 2000, then the id and the targets, in the same order
                // Deserialize reads them. The tagged sections follow and "XX" ends the record.
                writer.Write(2000);
                writer.Write(m_ApplicationId);
                writer.Write(m_ApplicationTargets);

                // Selection forces slot 0 on, so the application is installed unless the caller
                // clears that slot.
                if (m_IncludeApplication && selected[0])
                {
                    InstallMode installMode = InstallMode.New;
                    // On a fresh install the flag is set so that the new service is started at the
                    // end of Install.
                    if (!File.Exists(metaServerExe))
                        m_MetaServerRunning = true;
                    else
                    {
                        // Any failure here, such as a null or unparsable version or an unreadable
                        // assembly, leaves the mode at New, and the copy goes ahead.
                        try
                        {
                            Version installingVersion = new Version(m_Version);
                            Version productVersion = AssemblyName.GetAssemblyName(metaServerExe).Version;
                            if (installingVersion < productVersion)
                                installMode = InstallMode.Older;
                            else if (installingVersion == productVersion)
                                installMode = InstallMode.Same;
                            else
                                installMode = InstallMode.Newer;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Only a package older than the installed product skips the copy. Same and
                    // Newer both reinstall.
                    if (InstallMode.Older != installMode)
                    {
                        string msSource = IOPath.Combine(folder, "MS");
                        didAnything = true;

                        // The common folder is the sibling "MC" of the package folder. The old
                        // program folder and the MetaMan folder are deleted first, so no stale
                        // files from the previous version remain.
                        string commonFolder = IOPath.Combine(IOPath.GetDirectoryName(folder), "MC");
                        Utilities.DeleteDirectory(cbFolder);
                        string metaManFolder = IOPath.Combine(IOPath.GetDirectoryName(cbFolder), "MetaMan");
                        Utilities.DeleteDirectory(metaManFolder);
                        Utilities.CopyCommonDirectory(msSource, commonFolder, cbFolder);

                        // The MetaMan files are optional and are copied only if the package has an
                        // "MM" folder.
                        string metaManSource = IOPath.Combine(folder, "MM");
                        if (Directory.Exists(metaManSource))
                            Utilities.CopyDirectory(metaManSource, metaManFolder);

                        // Copy Actions to their shared location.
                        string commonData = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\MetaServer\Data\Actions");
                        string actionsSource = IOPath.Combine(folder, "AC");
                        // The actions folder under common application data is replaced wholesale
                        // from the package's "AC" folder.
                        Utilities.DeleteDirectory(commonData);
                        Utilities.CopyDirectory(actionsSource, commonData);

                        // Each post-installer entry is a program path and its arguments joined by
                        // '|', with an empty second element. cbFolder is quoted in the arguments
                        // because it lies under Program Files, whose path can contain spaces.
                        string vrsSdk = IOPath.Combine(commonData, @"Kofax VRS\PostInstall\VRSSDKRT.exe");
                        vrsSdk += "|-s -a DIR=\"" + cbFolder + "\" APP=\"MetaServer\"";
                        postInstaller.Add(new Tuple<string, string>(vrsSdk, ""));

                        vrsSdk = IOPath.Combine(commonData, @"Kofax VRS\PostInstall\VrsSdkPatch.exe");
                        vrsSdk += "|/d \"" + cbFolder + "\"";
                        postInstaller.Add(new Tuple<string, string>(vrsSdk, ""));

                        // Add Start/Stop/Info shortcuts.
                        string msStatus = IOPath.Combine(cbFolder, "MS_Status.exe");
                        Utilities.DeleteShortcuts(string.Format("{0}/{1}", "MetaServer", "Start or restart"));
                        Utilities.DeleteShortcuts(string.Format("{0}/{1}", "MetaServer", "Stop"));
                        Utilities.DeleteShortcuts(string.Format("{0}/{1}", "MetaServer", "Info"));
                        Utilities.DeleteShortcuts(string.Format("{0}/{1}", "MetaServer", "Manage"));
                        // Leftover application folders on the per-user desktop and the common
                        // desktop are removed.
                        Utilities.DeleteDirectory(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MetaServer"));
                        Utilities.DeleteDirectory(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "MetaServer"));

                        Utilities.CreateCommonShortcuts(string.Format("{0}/{1}", "MetaServer", "Start or restart"), msStatus, (int) Utilities.IconIndex.Software, "/i", true);
                        Utilities.CreateCommonShortcuts(string.Format("{0}/{1}", "MetaServer", "Stop"), msStatus, (int) Utilities.IconIndex.Stop, "/u", true);
                        Utilities.CreateCommonShortcuts(string.Format("{0}/{1}", "MetaServer", "Info"), msStatus, (int) Utilities.IconIndex.Info, "/s", true);
                        Utilities.CreateCommonShortcuts(string.Format("{0}/{1}", "MetaServer", "Manage"), msStatus, (int) Utilities.IconIndex.None, "", true);

                        RefreshDesktop();

                        // Registers the product with metaServerExe, the path resolved above.
                        Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, metaServerExe);

                        // The MS section is written only when files were copied. Its fields follow
                        // the same order that Deserialize reads for MS.
                        writer.Write("MS");
                        writer.Write(m_ApplicationName);
                        writer.Write(m_ApplicationStringId);
                        writer.Write(m_ApplicationCategory);
                        writer.Write(m_ApplicationExe);
                        writer.Write(m_Version);
                    }
                    // This runs whenever the application slot is selected, even when the copy was
                    // skipped as older.
                    Utilities.RemoveOldStyleUninstaller("MetaServer", (int) Utilities.IconIndex.None);

                    // remove end user shortcuts if any
                    var desktop = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MetaServer.lnk");
                    if (File.Exists(desktop))
                        File.Delete(desktop);
                    var programs = IOPath.Combine(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DorreNia"), "MetaServer.lnk");
                    if (File.Exists(programs))
                        File.Delete(programs);
                }

                // A fixed data folder on drive C is used if it exists. Otherwise the data folder
                // under common application data is used.
                string dataFolderLocation = @"C:\DorreNia\MsData";
                if (!Directory.Exists(dataFolderLocation))
                {
                    dataFolderLocation = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Programs\MetaServer\Data");
                }
                else
                {
                    // warn about Office 365 accounts.
                    if (!silent)
                    {
                        string officeQueueFolder = @"C:\DorreNia\MsData\Queues\Office";
                        if (Directory.Exists(officeQueueFolder) && Directory.GetFiles(officeQueueFolder, "*.ZALSANORTokens").Length > 0 && 0 == Directory.GetFiles(officeQueueFolder, "*.MsalCache").Length)
                            MessageBox.Show("The Office 365 connections must be renewed.\r\nDo this by launching the Admin client.", "Office 365 Connections", MessageBoxButtons.OK);
                    }
                }

                // Collects the target path of every workflow and task installed in this run. The
                // resource step later rewrites GUIDs in exactly these files.
                List<string> workflowRecordFileNames = new List<string>();

                // Running slot offset. It starts past the application slot when there is one and
                // grows after each section.
                int at = m_IncludeApplication ? 1 : 0;

                List<string> workflowTarget = new List<string>();
                {
                    string workflowDataFolder = IOPath.Combine(dataFolderLocation, "Workflows");

                    // get dictionary of existing workflows and guids
                    IDictionary<Guid, string> workflowDict = new Dictionary<Guid, string>();
                    if (Directory.Exists(workflowDataFolder))
                        foreach (string workflowRecordFileName in Directory.GetFiles(workflowDataFolder, "*.ZALSANORWorkflow"))
                        {
                            try
                            {
                                workflowDict.Add(WorkflowId(workflowRecordFileName), IOPath.GetFileNameWithoutExtension(workflowRecordFileName));
                            }
                            catch (Exception)
                            {
                            }
                        }

                    // install workflows
                    for (int w = 0; w < m_WorkflowNames.Length; ++w)
                        if (selected[w + at])
                        {
                            string workflowName = m_WorkflowNames[w];
                            workflowTarget.Add(workflowName);

                            string workflowRecordTargetFileName = IOPath.Combine(workflowDataFolder, workflowName + ".ZALSANORWorkflow");
                            workflowRecordFileNames.Add(workflowRecordTargetFileName);
                            // Package files are named by index. Workflow 2, for example, is the
                            // file "2", and its master folder is "2M".
                            string workflowRecordSourceFileName = IOPath.Combine(folder, w.ToString());

                            // pull workflow id from the already installed file.
                            Guid existingId = WorkflowId(workflowRecordTargetFileName);

                            // The old file is deleted before the new one is copied over it.
                            Utilities.DeleteFile(workflowRecordTargetFileName, false);
                            Utilities.CopyFile(workflowRecordSourceFileName, workflowRecordTargetFileName, Utilities.CopyMode.Overwrite, true);

                            if (disableWorkflowsAndTasks)
                                DisableWorkflow(workflowRecordTargetFileName);

                            // Uses the previously installed id if there was one, otherwise the id
                            // inside the new file.
                            Guid id = existingId.Equals(Guid.Empty) ? WorkflowId(workflowRecordTargetFileName) : existingId;
                            string existingName;
                            // If the id already belongs to a workflow with a different name
                            // (compared case-insensitively), a fresh GUID not in the dictionary
                            // replaces it. For example, installing "Invoices" whose id is held by
                            // the existing "Billing" gets a new GUID, while reinstalling "Billing"
                            // keeps it.
                            if (workflowDict.TryGetValue(id, out existingName))
                            {
                                if (0 != string.Compare(workflowName, existingName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    do
                                        id = Guid.NewGuid();
                                    while (workflowDict.Keys.Contains(id));
                                }
                                SetWorkflowId(workflowRecordTargetFileName, id);
                            }

                            // copy master folder for workflow.
                            string masterFolder = IOPath.Combine(IOPath.Combine(dataFolderLocation, "Masters"), id.ToString());
                            Utilities.CopyDirectory(IOPath.Combine(folder, w.ToString() + "M"), masterFolder);

                            // Adds the id so that later workflows in this same package are checked
                            // against it too.
                            if (!workflowDict.Keys.Contains(id))
                                workflowDict.Add(id, workflowName);
                        }
                    // A WF section with the installed names is written only when at least one
                    // workflow was selected.
                    if (0 < workflowTarget.Count)
                    {
                        writer.Write("WF");
                        writer.Write(workflowTarget.ToArray());
                    }
                }
                at += m_WorkflowNames.Length;

                {
                    string databaseDataFolder = IOPath.Combine(dataFolderLocation, "DB");

                    // A database is copied only when the target is missing or the database is
                    // marked Overwrite. The source is "D" plus the index, and Odbc is passed
                    // through to InstallFile. No record section is written for databases.
                    for (int d = 0; d < m_Databases.Length; ++d)
                        if (selected[d + at])
                        {
                            ServerDatabase database = m_Databases[d];
                            string databaseTargetFile = IOPath.Combine(databaseDataFolder, database.Name);

                            if (!File.Exists(databaseTargetFile) || (File.Exists(databaseTargetFile) && database.Overwrite))
                            {
                                string databaseSourceFile = IOPath.Combine(folder, "D" + d.ToString());
                                InstFiles.InstallFile(databaseSourceFile, databaseTargetFile, database.Odbc);
                            }
                        }
                }
                at += m_Databases.Length;

                // Tasks follow the same id-keeping scheme as workflows, with source files named
                // "T" plus the index and no master folder.
                List<string> taskTarget = new List<string>();
                {
                    string taskDataFolder = IOPath.Combine(dataFolderLocation, "Tasks");

                    // get dictionary of existing tasks and guids
                    IDictionary<Guid, string> taskDict = new Dictionary<Guid, string>();
                    if (Directory.Exists(taskDataFolder))
                        foreach (string taskRecordFileName in Directory.GetFiles(taskDataFolder, "*.ZALSANORTask"))
                        {
                            try
                            {
                                taskDict.Add(TaskId(taskRecordFileName), IOPath.GetFileNameWithoutExtension(taskRecordFileName));
                            }
                            catch (Exception)
                            {
                            }
                        }

                    // install tasks
                    for (int t = 0; t < m_TaskNames.Length; ++t)
                        if (selected[t + at])
                        {
                            string taskName = m_TaskNames[t];
                            taskTarget.Add(taskName);

                            string taskRecordTargetFileName = IOPath.Combine(taskDataFolder, taskName + ".ZALSANORTask");
                            // Task paths go into the same list as workflow paths, so resource GUID
                            // rewrites reach them too.
                            workflowRecordFileNames.Add(taskRecordTargetFileName);
                            string taskRecordSourceFileName = IOPath.Combine(folder, "T" + t.ToString());

                            // pull task id from the already installed file.
                            Guid existingId = TaskId(taskRecordTargetFileName);

                            Utilities.DeleteFile(taskRecordTargetFileName, false);
                            Utilities.CopyFile(taskRecordSourceFileName, taskRecordTargetFileName, Utilities.CopyMode.Overwrite, true);

                            if (disableWorkflowsAndTasks)
                                DisableTask(taskRecordTargetFileName);

                            Guid id = existingId.Equals(Guid.Empty) ? TaskId(taskRecordTargetFileName) : existingId;

                            string existingName;
                            if (taskDict.TryGetValue(id, out existingName))
                            {
                                if (0 != string.Compare(taskName, existingName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    do
                                        id = Guid.NewGuid();
                                    while (taskDict.Keys.Contains(id));
                                }
                                SetTaskId(taskRecordTargetFileName, id);
                            }

                            if (!taskDict.Keys.Contains(id))
                                taskDict.Add(id, taskName);
                        }
                    if (0 < taskTarget.Count)
                    {
                        writer.Write("TK");
                        writer.Write(taskTarget.ToArray());
                    }
                }
                at += m_TaskNames.Length;

                // A resource name repeated within the package is handled only once, and its first
                // slot wins.
                List<string> resourceTarget = new List<string>();
                {
                    string resourceDataFolder = IOPath.Combine(dataFolderLocation, "Resources");

                    // The resource folder is created up front, so the copy below has a target
                    // directory.
                    Utilities.CreateDirectory(resourceDataFolder);

                    // install resources
                    for (int r = 0; r < m_ResourceNames.Length; ++r)
                        if (selected[r + at])
                        {
                            string resourceName = m_ResourceNames[r];

                            bool install = !resourceTarget.Contains(resourceName);

                            resourceTarget.Add(resourceName);

                            if (install)
                            {
                                // move the file
                                string resourceTargetFileName = IOPath.Combine(resourceDataFolder, resourceName + ".ZALSANORResource");
                                string resourceSourceFileName = IOPath.Combine(folder, "R" + r.ToString());

                                // A new resource is copied. An existing one is left in place
                                // instead.
                                if (!File.Exists(resourceTargetFileName))
                                {
                                    Utilities.CopyFile(resourceSourceFileName, resourceTargetFileName, Utilities.CopyMode.Overwrite, true);
                                }
                                else
                                {
                                    // keep the installed resource's guid in the installed workflows and tasks.
                                    var newResource = File.ReadAllLines(resourceSourceFileName);
                                    var oldResource = File.ReadAllLines(resourceTargetFileName);
                                    if (oldResource[2] != newResource[2])
                                    {
                                        ReplaceGuid(workflowRecordFileNames, newResource[2], oldResource[2]);
                                    }
                                }
                            }
                        }
                }
                at += m_TaskNames.Length;

                // Done.
                writer.Write("XX");

                // Restarts the service if it was running before Install or if this was a fresh
                // application install.
                if (m_MetaServerRunning)
                    StartMetaServer(metaServerExe);
            }
            else
                throw new Exception("Install '" + Label + "': Unexpected version.");

            // postInstallers is assigned only on the successful path.
            postInstallers = postInstaller.ToArray();
            return didAnything;
        }

        /// <summary>
        /// Performs a plain text replacement of every occurrence of guid with newGuid and rewrites
        /// each file whole. An empty list changes nothing.
        /// </summary>
        void ReplaceGuid(List<string> fileNames, string guid, string newGuid)
        {
            foreach (var file in fileNames)
            {
                var allText = File.ReadAllText(file);
                allText = allText.Replace(guid, newGuid);
                File.WriteAllText(file,allText);
            }
        }

        /// <summary>
        /// Result of comparing the package version with the installed assembly version. Only Older
        /// suppresses copying.
        /// </summary>
        private enum InstallMode
        {
            New,
            Older,
            Same,
            Newer,
        }

        /// <summary>
        /// Line index 1 holds a length-prefixed id such as "36,&lt;guid&gt;". Substring(3) skips
        /// the "36," prefix. Any failure, including a missing file or too few lines, returns
        /// Guid.Empty.
        /// </summary>
        private static Guid WorkflowId(string workflowFileName)
        {
            try
            {
                return new Guid(File.ReadAllLines(workflowFileName)[1].Substring(3));
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The file is rewritten only when the id differs. It is written in the same
        /// length-prefixed form that WorkflowId parses, and a GUID string is 36 characters.
        /// </summary>
        private static void SetWorkflowId(string workflowFileName, Guid workflowId)
        {
            if (workflowId != WorkflowId(workflowFileName))
            {
                string guid = workflowId.ToString();
                string[] lines = File.ReadAllLines(workflowFileName);
                lines[1] = string.Format("{0},{1}", guid.Length, guid);
                File.WriteAllLines(workflowFileName, lines);
            }
        }

        /// <summary>
        /// Overwrites line index 3 with the length-prefixed value "5,False", where 5 is the length
        /// of "False". The file must have at least four lines.
        /// </summary>
        private static void DisableWorkflow(string workflowFileName)
        {
            string[] lines = File.ReadAllLines(workflowFileName);
            lines[3] = "5,False";
            File.WriteAllLines(workflowFileName, lines);
        }

        /// <summary>
        /// Task files use the same line-1 id layout as workflow files.
        /// </summary>
        private static Guid TaskId(string taskFileName)
        {
            try
            {
                return new Guid(File.ReadAllLines(taskFileName)[1].Substring(3));
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Uses the same conditional length-prefixed rewrite as SetWorkflowId.
        /// </summary>
        private static void SetTaskId(string taskFileName, Guid taskId)
        {
            if (taskId != TaskId(taskFileName))
            {
                string guid = taskId.ToString();
                string[] lines = File.ReadAllLines(taskFileName);
                lines[1] = string.Format("{0},{1}", guid.Length, guid);
                File.WriteAllLines(taskFileName, lines);
            }
        }

        /// <summary>
        /// Overwrites line index 3 with "5,False", the same field layout as workflow files.
        /// </summary>
        private static void DisableTask(string taskFileName)
        {
          string[] lines = File.ReadAllLines(taskFileName);
          lines[3] = "5,False";
          File.WriteAllLines(taskFileName, lines);
        }

        /// <summary>
        /// Reads InstallLocation from the registry key for this id. Any exception yields an empty
        /// string, which Install treats as not installed.
        /// </summary>
        internal static string ApplicationInstallLocation(string id)
        {
            try
            {
                return Utilities.RegistryValue(@"SOFTWARE\DorreNia\" + id, "InstallLocation");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the executable hidden with "/u" and waits for it. A missing file returns without
        /// doing anything, and a non-zero exit code throws.
        /// </summary>
        private static void StopMetaServer(string metaServerExe)
        {
            if (!File.Exists(metaServerExe))
                return;

            Process p = new Process()
            {
                StartInfo =
                {
                    FileName = metaServerExe,
                    Arguments = "/u",
                    WindowStyle = ProcessWindowStyle.Hidden,
                },
            };
            p.Start();
            p.WaitForExit();
            if (0 != p.ExitCode)
                throw new Exception(string.Format("Unable to stop the MetaServer service. Error #{0}.", p.ExitCode));
        }

        /// <summary>
        /// Runs the executable hidden with "/i" and waits for it. A non-zero exit code throws. This
        /// method does not check that the file exists.
        /// </summary>
        private static void StartMetaServer(string metaServerExe)
        {
            Process p = new Process()
            {
                StartInfo =
                {
                    FileName = metaServerExe,
                    Arguments = "/i",
                    WindowStyle = ProcessWindowStyle.Hidden,
                },
            };
            p.Start();
            p.WaitForExit();
            if (0 != p.ExitCode)
                throw new Exception(string.Format("Unable to start MetaServer service. Error #{0}.", p.ExitCode));
        }
    }
}
