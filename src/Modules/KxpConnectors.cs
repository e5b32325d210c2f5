/*
 * Installs a set of export connectors into the host bin folder from parallel per-connector arrays
 * that Deserialize fills from a version-1000 record. Install walks these arrays and the selection
 * array by the same index, so each must be at least as long as the names array. For each selected
 * connector it checks targets with AnyValidTarget and compares assembly versions. It then copies
 * the DLL and localized resources and acts on the connector's tagged product-info entries:
 * registering, deleting or copying files, or queuing post-installers. Each installed connector is
 * written as an EC block with its product info, between a leading 2000 and a closing XX.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Installer.Modules
{
    public class KxpConnectors : IModule
    {
        public Guid TypeId { get { return new Guid("{CB5E2A76-B62F-4D02-8DC0-978E69857486}"); } }
        public String Label { get { return "Express,Export Connectors"; } }
        public String Category { get { return "Module"; } }
        /// <summary>
        /// Selection and Description are sized by the number of connector names.
        /// </summary>
        public Int32 Count { get { return m_ConnectorNames.Length; } }

        public String[][] Description
        {
            get
            {
                // The first row is a count with singular or plural wording; the second is the
                // names themselves.
                return new String[][] {
                    new String[] { m_ConnectorNames.Length.ToString() + " " + (1 == m_ConnectorNames.Length? "Kofax Express connector" : "Kofax Express connectors") },
                    m_ConnectorNames
                };
            }
        }

        public String[] Targets { get { return m_ConnectorTargets; } }

        readonly Int32 m_InstallVersion;
        readonly Boolean m_Express33;
        /// <summary>
        /// The arrays start empty, so a parameterless instance reports Count 0 and an empty
        /// Description instead of failing.
        /// </summary>
        readonly String[] m_ConnectorNames = new String[0];
        readonly String[] m_ConnectorIds = new String[0];
        readonly String[] m_ConnectorStringIds = new String[0];
        readonly String[] m_ConnectorDlls = new String[0];
        readonly String[] m_ConnectorVersions = new String[0];
        readonly String[] m_ConnectorTargets = new String[0];
        /// <summary>
        /// One list per connector of (tag, values) pairs; Install dispatches on each tag in list
        /// order.
        /// </summary>
        readonly List<Tuple<String, String[]>>[] m_ConnectorsProductInfos = new List<Tuple<String, String[]>>[0];

        public KxpConnectors(
            )
        {
        }

        public KxpConnectors(
            Int32 installVersion,
            Boolean express33,
            String[] names,
            String[] ids,
            String[] stringIds,
            String[] dlls,
            String[] versions,
            String[] targets,
            List<Tuple<String, String[]>>[] connectorsProductInfos)
        {
            m_InstallVersion = installVersion;
            m_Express33 = express33;
            m_ConnectorNames = names;
            m_ConnectorIds = ids;
            m_ConnectorStringIds = stringIds;
            m_ConnectorDlls = dlls;
            m_ConnectorVersions = versions;
            m_ConnectorTargets = targets;
            m_ConnectorsProductInfos = connectorsProductInfos;
        }

        public Installer.Common.ISerializable Deserialize(
            Installer.Common.TextDeserializer reader
            )
        {
            if (1000 == reader.ReadInt32())
            {
                // read selections
                Boolean express33 = reader.ReadBoolean();
                // Per connector the record holds six strings, then a count, then that many
                // tag-plus-string-array pairs.
                Int32 count = reader.ReadInt32();
                String[] names = new String[count];
                String[] ids = new String[count];
                String[] stringIds = new String[count];
                String[] dlls = new String[count];
                String[] versions = new String[count];
                String[] targets = new String[count];
                List<Tuple<String, String[]>>[] connectorInstallableProductInfos = new List<Tuple<String, String[]>>[count];
                for (Int32 i = 0; i < count; ++i)
                {
                    names[i] = reader.ReadString();
                    ids[i] = reader.ReadString();
                    stringIds[i] = reader.ReadString();
                    dlls[i] = reader.ReadString();
                    versions[i] = reader.ReadString();
                    targets[i] = reader.ReadString();
                    connectorInstallableProductInfos[i] = new List<Tuple<String, String[]>>();
                    Int32 number = reader.ReadInt32();
                    // Pre-decrement runs the body exactly number times; a count of zero or below
                    // reads no entries.
                    while (0 <= --number)
                    {
                        String tag = reader.ReadString();
                        String[] files = reader.ReadArrayString();
                        connectorInstallableProductInfos[i].Add(Tuple.Create(tag, files));
                    }
                }

                return new KxpConnectors(1000, express33, names, ids, stringIds, dlls, versions, targets, connectorInstallableProductInfos);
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
            Boolean installed = false;
            // Post-installers are gathered across all connectors and handed out only once the loop
            // has finished.
            List<Tuple<String, String>> postinstallers = new List<Tuple<String, String>>();
            if (m_InstallVersion == 1000)
            {
                if (!Directory.Exists(expressBin))
                {
                    throw new Exception("Kofax Express is not installed.");
                }
                if (Process.GetProcessesByName("KofaxExpress").Length != 0)
                {
                    throw new Exception("Please close Kofax Express and try again.");
                }

                // The record header is written once, before any connector block.
                writer.Write(2000);

                // All connector DLLs share one ExportConnectors folder directly under the bin
                // folder.
                String sharedPublicPath = Path.Combine(expressBin, "ExportConnectors");

                for (Int32 index = 0; index < m_ConnectorNames.Length; ++index)
                {
                    String connectorName = m_ConnectorNames[index];
                    String connectorId = m_ConnectorIds[index];
                    String connectorStringId = m_ConnectorStringIds[index];
                    String connectorDll = Path.Combine(sharedPublicPath, m_ConnectorDlls[index]);
                    // Each target entry is a semicolon-separated list of name,version pairs; one
                    // valid pair is enough.
                    Boolean expressValid = AnyValidTarget(m_ConnectorTargets[index].Split(';'));

                    // The fallback compares the whole target string exactly, so an entry listing
                    // more than one pair gets no fallback.
                    if (!expressValid && 1 == m_ConnectorTargets.Length && Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Programs\\CreateInstaller\\Data\\Offline")))
                    {
                        // only 1 connector is being installed and offline CreateInstaller data is present, therefore installing offline
                        if ("Kofax Express,3.2" == m_ConnectorTargets[index])
                        {
                            expressValid = AnyValidTarget(new String[]{"Kofax Express,3.3"});
                        }
                        else if ("Kofax Express,3.3" == m_ConnectorTargets[index])
                        {
                            expressValid = AnyValidTarget(new String[] { "Kofax Express,3.2" });
                        }
                    }
                    if (!expressValid)
                    {
                        throw new Exception("Express Export Connector: " + connectorName + ", no valid target application installed, expecting " + m_ConnectorTargets[index]);
                    }

                    // Mode stays New when the DLL is missing or either version cannot be read or
                    // parsed.
                    InstallMode installMode = InstallMode.New;
                    if (File.Exists(connectorDll))
                    {
                        try
                        {
                            Version installVersion = new Version(m_ConnectorVersions[index]);
                            Version fileVersion = System.Reflection.AssemblyName.GetAssemblyName(connectorDll).Version;
                            if (installVersion < fileVersion) installMode = InstallMode.Older;
                            else if (installVersion == fileVersion) installMode = InstallMode.Same;
                            else installMode = InstallMode.Newer;
                        }
                        catch (Exception)
                        {
                            // nothing
                        }
                    }

                    // A connector's package files live under EC plus its string id inside the
                    // install folder.
                    String sourcePath = Path.Combine(Path.Combine(folder, "EC"), connectorStringId);

                    // A connector that is unselected, or whose installed DLL is newer, is skipped
                    // whole and writes nothing to the record.
                    if (selected[index] && InstallMode.Older != installMode)
                    {
                        installed = true;
                        List<String> files = new List<String>();

                        // copy root files
                        Installer.Common.Utilities.CopyFile(Path.Combine(sourcePath, m_ConnectorDlls[index]), connectorDll, Installer.Common.Utilities.CopyMode.Overwrite, true);
                        files.Add(m_ConnectorDlls[index]);

                        // write to serialize install
                        writer.Write("EC");
                        writer.Write(connectorName);
                        writer.Write(connectorId);
                        writer.Write(connectorStringId);
                        // The EC block is name, id, string id and file list, followed further down
                        // by the product-info count and pairs.
                        writer.Write(files.ToArray());

                        // remove language resources
                        String dllName = Path.ChangeExtension(Path.GetFileName(connectorDll), ".resources.dll");
                        // Existing satellites for this DLL are deleted first from the bin folder's
                        // extensionless subfolders. That way languages missing from the new
                        // package do not linger.
                        foreach (String dllFileName in Directory.GetDirectories(expressBin, "*.").Select(languageFolder => Path.Combine(languageFolder, dllName)).Where(dllFileName => File.Exists(dllFileName)))
                        {
                            Installer.Common.Utilities.DeleteFile(dllFileName, true);
                        }

                        // install language resources
                        String languageResourcesSource = Path.Combine(sourcePath, "CB.Exp.Co.Localized");
                        if (Directory.Exists(languageResourcesSource))
                        {
                            foreach (String dllFileName in Directory.GetDirectories(languageResourcesSource, "*.").Select(languageFolder => Path.Combine(languageFolder, dllName)).Where(dllFileName => File.Exists(dllFileName)))
                            {
                                // The culture subfolder name is kept: source
                                // CB.Exp.Co.Localized\de-DE\Foo.resources.dll lands in the bin
                                // folder as de-DE\Foo.resources.dll.
                                String dllFileDestinationName = Path.Combine(Path.Combine(expressBin, Path.GetFileName(Path.GetDirectoryName(dllFileName))), Path.GetFileName(dllFileName));
                                Installer.Common.Utilities.CopyFile(dllFileName, dllFileDestinationName, Installer.Common.Utilities.CopyMode.Overwrite, true);
                            }
                        }

                        List<Tuple<String, String[]>> productInfo = m_ConnectorsProductInfos[index];
                        // Every product-info pair is echoed into the record before it is acted on,
                        // including pairs whose tag this loop ignores.
                        writer.Write(productInfo.Count);
                        foreach (Tuple<String, String[]> tuple in productInfo)
                        {
                            writer.Write(tuple.Item1);
                            writer.Write(tuple.Item2);

                            // copy files as specified in the buildproduct file (cb.id, cb.uninst, cb.exp.co.pi, cb.exp.bin, cb.exp.co.pd)
                            if ("CB.Id" == tuple.Item1)
                            {
                                // Item2[0] equal to "0" gates registration, and Item2[5] supplies
                                // the category, so the array needs at least six values.
                                if (tuple.Item2[0] == "0")
                                {
                                    RegisterProduct(connectorId, connectorName, connectorStringId, tuple.Item2[5], m_ConnectorVersions[index], m_ConnectorTargets[index], connectorDll);
                                }
                            }
                            else if ("CB.Uninst.Exp.Bin" == tuple.Item1)
                            {
                                // Removes the listed files from the bin folder on a best-effort
                                // basis.
                                Delete(tuple, expressBin);
                            }
                            else if ("CB.Exp.Co.PI" == tuple.Item1)
                            {
                                // Post-installers are copied into a per-connector folder under
                                // CommonApplicationData, keyed by the string id.
                                String postInstallerFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Express\\ExportConnectors"), connectorStringId);
                                if (tuple.Item2[0] == "0")
                                {
                                    String name = tuple.Item2[1];
                                    String execFolder = Path.Combine(postInstallerFolder, name);
                                    Installer.Common.Utilities.CopyDirectory(Path.Combine(Path.Combine(sourcePath, tuple.Item1), name), execFolder, null);
                                    // Item2 holds the flag, subfolder, executable name and restart
                                    // value. Example: ["0","Setup","run.exe","true"] copies
                                    // CB.Exp.Co.PI\Setup into the folder as Setup and queues
                                    // (folder\Setup\run.exe, "true").
                                    String execName = execFolder + "\\" + tuple.Item2[2];
                                    String requiresExpressRestart = tuple.Item2[3];
                                    postinstallers.Add(new Tuple<String, String>(execName, requiresExpressRestart));
                                }
                            }
                            else if ("CB.Exp.Co.PD" == tuple.Item1)
                            {
                                // This public data folder is keyed by the display name, unlike the
                                // post-installer folder.
                                String publicConnectorPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Express\\ExportConnectors"), connectorName);
                                Copy(sourcePath, tuple, publicConnectorPath);
                                if ("ERP Documents" == connectorStringId)
                                {
                                    // workaround to clean up the folder for possibly localized folder name
                                    Installer.Common.Utilities.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DorreNia\\ERP Document Export"));
                                }
                            }
                            else if (tuple.Item1.StartsWith("CB.Exp.Bin"))
                            {
                                // Any tag beginning with the CB.Exp.Bin prefix copies its listed
                                // items into the bin folder.
                                Copy(sourcePath, tuple, expressBin);
                            }
                        }

                        Installer.Common.Utilities.RemoveOldStyleUninstaller(connectorStringId, 0);
                    }
                }
                // The terminator is written even when no connector was installed.
                writer.Write("XX");
            }
            else
            {
                throw new Exception("Install '" + Label + "': Unexpected version.");
            }

            postInstallers = postinstallers.ToArray();
            return installed;
        }

        /// <summary>
        /// An empty list is valid; otherwise pairs are tried until one passes. Only the two host
        /// names compared below can set the result, so an entry with any other name never passes.
        /// The appended comma guarantees a second part: "Express" alone gives version "" and
        /// accepts 3.1 or 3.2. A pair naming 3.3 needs 3.3 exactly, and every other version accepts
        /// 3.1 or 3.2.
        /// </summary>
        internal static Boolean AnyValidTarget(String[] targetsAndVersions)
        {
            String ExpressVersion = Installer.Common.Utilities.ExpressVer();
            Boolean valid = 0 == targetsAndVersions.Length;
            foreach (String targetAndVersion in targetsAndVersions)
            {
                String[] product = (targetAndVersion + ",").Split(new Char[] { ',' });
                String name = product[0];
                String version = product[1];
                if (name == "Kofax Express" || name == "Express")
                {
                    if ("3.3" == version)
                    {
                        valid = ExpressVersion == version;
                    }
                    else
                    {
                        valid = ExpressVersion == "3.1" || ExpressVersion == "3.2";
                    }
                }
                if (valid) break;
            }
            return valid;
        }

        /// <summary>
        /// The product's key is deleted and recreated under LocalMachine, so values left from an
        /// earlier registration are dropped before the new ones are written.
        /// </summary>
        static void RegisterProduct(
             String id,
             String name,
             String stringId,
             String category,
             String version,
             String targets,
             String location
             )
        {
            using (var root = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\DorreNia"))
            {
                root.DeleteSubKeyTree(id, false);
                using (var productKey = root.CreateSubKey(id))
                {
                    productKey.SetValue("Category", NormalizedCategory(category));
                    productKey.SetValue("Name", stringId);
                    productKey.SetValue("DisplayName", name);
                    productKey.SetValue("InstallLocation", location);
                    productKey.SetValue("Version", version);
                    productKey.SetValue("Targets", targets);
                }

            }
        }

        /// <summary>
        /// If the first comma-separated part is the long host name, it is replaced with the short
        /// one and the other parts are left untouched, e.g. "Kofax Express,Export" becomes
        /// "Express,Export".
        /// </summary>
        internal static String NormalizedCategory(String category)
        {
            String[] parts = category.Split(',');
            if ("Kofax Express" == parts[0])
            {
                parts[0] = "Express";
            }
            return String.Join(",", parts);
        }

        /// <summary>
        /// Each item resolves under sourceFolder\tag and is copied as a directory if one exists
        /// there, otherwise as a file. Example: tag CB.Exp.Bin, item x.dll copies
        /// source\CB.Exp.Bin\x.dll to destination\x.dll. When destinationWithNoAdditionalLevel is
        /// true, every item targets destinationFolder itself.
        /// </summary>
        static void Copy(
            String sourceFolder,
            Tuple<String, String[]> buildSetting, // name, source/destination/subfolder
            String destinationFolder,
            Boolean destinationWithNoAdditionalLevel = false)
        {
            foreach (String item in buildSetting.Item2)
            {
                String sourceFile = Path.Combine(Path.Combine(sourceFolder, buildSetting.Item1), item);
                String destinationFile = destinationWithNoAdditionalLevel ? destinationFolder : Path.Combine(destinationFolder, item);
                if (Directory.Exists(sourceFile))
                {
                    Installer.Common.Utilities.CopyDirectory(sourceFile, destinationFile, null);
                }
                else
                {
                    Installer.Common.Utilities.CopyFile(sourceFile, destinationFile, Installer.Common.Utilities.CopyMode.Overwrite, true);
                }
            }
        }

        /// <summary>
        /// Deletes each listed item, then tries its parent folder unless that is the destination
        /// root; failures are swallowed. Example: item sub\a.dll removes destination\sub\a.dll,
        /// then attempts destination\sub.
        /// </summary>
        static void Delete(
            Tuple<String, String[]> buildSetting, // name, source/destination/subfolder
            String destinationFolder)
        {
            foreach (String item in buildSetting.Item2)
            {
                String itemFile = Path.Combine(destinationFolder, item);
                try
                {
                    Installer.Common.Utilities.DeleteFile(itemFile, true);
                }
                catch (Exception)
                {
                    // we tried
                }
                try
                {
                    String itemFolder = Path.GetDirectoryName(itemFile);
                    if (itemFolder != destinationFolder)
                    {
                        Directory.Delete(itemFolder); // only deletes if empty
                    }
                }
                catch (Exception)
                {
                    // we tried, but at least best effort
                }
            }
        }

        private enum InstallMode { New, Older, Same, Newer };
    }
}
