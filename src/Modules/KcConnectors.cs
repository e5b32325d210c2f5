/*
 * Installs export connectors described by parallel arrays, where index ix refers to the same
 * connector in each array. Deserialize fills the arrays from a version-1000 stream. Install
 * refuses to run while a given process is running and checks every connector's target list. For
 * each selected connector whose packaged version is not older than the installed DLL, Install
 * copies its files, stages an optional helper as a post-installer, and records it to the writer.
 * It then writes registry values and registers the connector's .inf with each target tool, turning
 * registration failures into warnings. The writer output begins with 2000 and ends with "XX".
 */
using Installer.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Installer.Modules
{
  public class KcConnectors : IModule, ISerializable
  {
    /// <summary>
    /// Only 1000 lets Install proceed.
    /// </summary>
    private readonly int m_InstallVersion;

    /// <summary>
    /// All the m_Connector* arrays must have the same length as m_ConnectorNames, which drives
    /// Count and Install's loop.
    /// </summary>
    private readonly string[] m_ConnectorNames;
    private readonly string[] m_ConnectorIds;
    private readonly string[] m_ConnectorStringIds;
    private readonly string[] m_ConnectorDlls;
    private readonly string[] m_ConnectorVersions;
    /// <summary>
    /// Each entry is a semicolon-separated list that is split before being passed to
    /// AnyValidTarget.
    /// </summary>
    private readonly string[] m_ConnectorTargets;
    /// <summary>
    /// One list per connector of (key, values) pairs. A "CB.Id" key whose first value is "0"
    /// triggers registry registration, and values[5] is used as the category.
    /// </summary>
    private readonly List<Tuple<string, string[]>>[] m_ConnectorsProductInfos;

    public System.Guid TypeId
    {
      get { return new Guid("{4C53AD3C-A73B-441B-AD4A-CFCF96B13666}"); }
    }

    public string Label
    {
      get { return "Kofax,Export Connectors"; }
    }

    public string Category
    {
      get { return "Module"; }
    }

    public int Count
    {
      get { return m_ConnectorNames.Length; }
    }

    public string[][] Description
    {
      // The first row is the count phrase, and the second row is the connector names themselves.
      get { return new string[][] { new string[] { m_ConnectorNames.Length.ToString() + " " + (1 == m_ConnectorNames.Length ? "Kofax Capture connector" : "Kofax Capture connectors") }, m_ConnectorNames }; }
    }

    public string[] Targets
    {
      get { return m_ConnectorTargets; }
    }

    /// <summary>
    /// Result of comparing the packaged version with the installed DLL's assembly version. Older
    /// means the packaged version is lower than the installed one, and only Older skips
    /// installation.
    /// </summary>
    enum InstallMode
    {
      New,
      Older,
      Same,
      Newer
    }

    // ----------

    public KcConnectors()
    {
    }

    public KcConnectors(int installVersion, string[] names, string[] ids, string[] stringIds, string[] dlls, string[] versions, string[] targets, List<Tuple<string, string[]>>[] connectorsProductInfos)
    {
      m_InstallVersion = installVersion;
      m_ConnectorNames = names;
      m_ConnectorIds = ids;
      m_ConnectorStringIds = stringIds;
      m_ConnectorDlls = dlls;
      m_ConnectorVersions = versions;
      m_ConnectorTargets = targets;
      m_ConnectorsProductInfos = connectorsProductInfos;
    }

    // ----------

    public ISerializable Deserialize(TextDeserializer reader)
    {
      // Each connector is stored as six strings (name, id, stringId, dll, version, targets), then
      // an Int32 count, then that many pairs of a string and a string array.
      if (1000 == reader.ReadInt32())
      {
        int count = reader.ReadInt32();
        string[] names = new string[count];
        string[] ids = new string[count];
        string[] stringIds = new string[count];
        string[] dlls = new string[count];
        string[] versions = new string[count];
        string[] targets = new string[count];
        List<Tuple<string, string[]>>[] connectorsProductInfos = new List<Tuple<string, string[]>>[count];
        for (int ix = 0; ix < count; ix++)
        {
          names[ix] = reader.ReadString();
          ids[ix] = reader.ReadString();
          stringIds[ix] = reader.ReadString();
          dlls[ix] = reader.ReadString();
          versions[ix] = reader.ReadString();
          targets[ix] = reader.ReadString();
          connectorsProductInfos[ix] = new List<Tuple<string, string[]>>();
          int number = reader.ReadInt32();
          // The pre-decrement runs the body exactly number times. A count of 0 or less adds
          // nothing.
          while (--number >= 0)
          {
            connectorsProductInfos[ix].Add(new Tuple<string, string[]>(reader.ReadString(), reader.ReadArrayString()));
          }
        }
        return new KcConnectors(1000, names, ids, stringIds, dlls, versions, targets, connectorsProductInfos);
      }

      throw new Exception("Deserialization: Unexpected version.");
    }

    public void Serialize(TextSerializer writer)
    {
      throw new Exception(); // Not used
    }

    // ----------

    public bool[] Selection(bool includeDemoFiles)
    {
      // Every connector is preselected regardless of includeDemoFiles.
      return Enumerable.Range(0, Count).Select(selected => true).ToArray();
    }

    public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
    {
      bool result = false;

      List<string> warnings2 = new List<string>();
      List<Tuple<string, string>> postInstallers2 = new List<Tuple<string, string>>();

      if (1000 == m_InstallVersion)
      {
        // Checked before anything is written, so a throw here leaves the writer untouched.
        if (0 != Process.GetProcessesByName("KofaxExpress").Length)
        {
          throw new Exception("Please close Kofax Express and try again.");
        }

        writer.Write(2000);
        for (int ix = 0; ix < m_ConnectorNames.Length; ix++)
        {
          string name = m_ConnectorNames[ix];
          string id = m_ConnectorIds[ix];
          string stringId = m_ConnectorStringIds[ix];
          // The install folder is a fixed subpath of Program Files plus the connector's string id.
          // For example, stringId "Foo" gives "...\ExportConnectors\Foo".
          string folder2 = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "DorreNia\\Kofax\\ExportConnectors"), m_ConnectorStringIds[ix]);
          string dllPath = System.IO.Path.Combine(folder2, m_ConnectorDlls[ix]);

          // This check runs for every connector, selected or not, so one connector without a valid
          // target aborts the whole install.
          if (!Utilities.AnyValidTarget(m_ConnectorTargets[ix].Split(new char[]{ ';' }), false))
          {
            throw new Exception("Kofax Export Connector: " + name + ", no valid target application installed, expecting " + m_ConnectorTargets[ix]);
          }

          InstallMode mode = InstallMode.New;
          if (System.IO.File.Exists(dllPath))
          {
            try
            {
              Version fromVersion = new Version(m_ConnectorVersions[ix]);
              Version toVersion = System.Reflection.AssemblyName.GetAssemblyName(dllPath).Version;

              if (fromVersion < toVersion)
              {
                mode = InstallMode.Older;
              }
              else if (fromVersion == toVersion)
              {
                mode = InstallMode.Same;
              }
              else
              {
                mode = InstallMode.Newer;
              }
            }
            catch (Exception)
            {
            }
          }

          // The connector payload is read from "<folder>\EC\<stringId>" and the optional helper
          // payload from "<folder>\PI\<stringId>".
          string source1 = System.IO.Path.Combine(System.IO.Path.Combine(folder, "EC"), stringId);
          string source2 = System.IO.Path.Combine(System.IO.Path.Combine(folder, "PI"), stringId);

          // result becomes true as soon as any connector is installed.
          if (selected[ix] && InstallMode.Older != mode)
          {
            result = true;

            // Remove uninstaller
            Utilities.RemoveOldStyleUninstaller(stringId, 1);

            // Export connector
            Utilities.CopyDirectory(source1, folder2, null);

            // Each target's bin folder receives the payload's bin subfolder, but only when that
            // bin path was supplied.
            if (!string.IsNullOrEmpty(expressBin))
            {
              // Copy to Express
              Utilities.CopyDirectory(System.IO.Path.Combine(source1, "bin"), expressBin, null);
            }

            if (!string.IsNullOrEmpty(captureBin))
            {
              // Copy to Capture
              Utilities.CopyDirectory(System.IO.Path.Combine(source1, "bin"), captureBin, null);

              // If produces product information and post-installer
              if (Directory.Exists(source2))
              {
                // Delay post-installation of helper applications to AFTER product has been detected so that all applications can terminate at the same time
                string[] helperAppsInfo = System.IO.File.ReadAllLines(System.IO.Path.Combine(source2, "PostInstall.txt"));
                string targetPath = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Kofax\\ExportConnectors"), stringId);
                string destinationName = helperAppsInfo[1];
                string destination2 = System.IO.Path.Combine(targetPath, destinationName);
                Utilities.CopyDirectory(source2, destination2, null);
                string command = destination2 + "\\" + helperAppsInfo[2];
                string arguments = "";
                if (3 < helperAppsInfo.Length)
                {
                  // The file stores line breaks as the literal four characters backslash, r,
                  // backslash, n. These become real CR LF, so "a\r\nb" becomes two lines.
                  arguments = helperAppsInfo[3].Replace(@"\r\n", "\r\n");
                }
                // The helper is not run here. The (command, arguments) pair is handed back through
                // postInstallers.
                postInstallers2.Add(new Tuple<string, string>(command, arguments));
              }
            }

            if (!string.IsNullOrEmpty(totalAgilityBin))
            {
              // Copy to Total Agility
              Utilities.CopyDirectory(System.IO.Path.Combine(source1, "bin"), totalAgilityBin, null);

              // If produces product information and post-installer, unless the Capture block
              // above has already copied and queued the same helper
              if (Directory.Exists(source2) && string.IsNullOrEmpty(captureBin))
              {
                // Delay post-installation of helper applications to AFTER product has been detected so that all applications can terminate at the same time
                string[] helperAppsInfo = System.IO.File.ReadAllLines(System.IO.Path.Combine(source2, "PostInstall.txt"));
                // Same staging as in the Capture branch, reached only when captureBin is empty, so
                // each helper is queued at most once.
                string targetPath = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Kofax\\ExportConnectors"), stringId);
                string destinationName = helperAppsInfo[1];
                string destination2 = System.IO.Path.Combine(targetPath, destinationName);
                Utilities.CopyDirectory(source2, destination2, null);
                string command = destination2 + "\\" + helperAppsInfo[2];
                string arguments = "";
                if (3 < helperAppsInfo.Length)
                {
                  arguments = helperAppsInfo[3].Replace(@"\r\n", "\r\n");
                }
                postInstallers2.Add(new Tuple<string, string>(command, arguments));
              }
            }

            // Each installed connector gets a record of "EC", name, id, stringId and install
            // folder, followed by its product-info count and pairs. Skipped connectors write
            // nothing.
            writer.Write("EC");
            writer.Write(name);
            writer.Write(id);
            writer.Write(stringId);
            writer.Write(folder2);

            // Register product
            List<Tuple<string, string[]>> connectorProductInfos = m_ConnectorsProductInfos[ix];
            writer.Write(connectorProductInfos.Count);
            foreach (Tuple<string, string[]> item in connectorProductInfos)
            {
              writer.Write(item.Item1);
              writer.Write(item.Item2);

              // Registration is for the generic id 0 only
              if ("CB.Id" == item.Item1 && "0" == item.Item2[0])
              {
                // The install location registered is the DLL path inside the Program Files folder,
                // and the version is the packaged one, not the installed assembly's.
                RegisterProduct(id, name, stringId, item.Item2[5], m_ConnectorVersions[ix], m_ConnectorTargets[ix], dllPath);
              }
            }

            // And executables are registered via inf
            string filePath = System.IO.Directory.GetFiles(folder2, "*.inf", System.IO.SearchOption.TopDirectoryOnly)[0];
            if (!string.IsNullOrEmpty(expressBin))
            {
              // Register with Express
              if (!Register(expressBin, filePath))
              {
                // A registration failure does not stop the install. It only adds a warning asking
                // for manual setup.
                warnings2.Add("The export connector '" + name + "' must be manually added to the list of export connectors of Kofax Express.");
              }
            }

            if (!string.IsNullOrEmpty(captureBin))
            {
              // Register with Capture
              if (!Register(captureBin, filePath))
              {
                warnings2.Add("The export connector '" + name + "' must be manually added to the list of export connectors of Kofax Capture.");
              }
            }

            if (!string.IsNullOrEmpty(totalAgilityBin))
            {
              // Register with Total Agility
              if (!Register(totalAgilityBin, filePath))
              {
                warnings2.Add("The export connector '" + name + "' must be manually added to the list of export connectors of Kofax Total Agility.");
              }
            }
          }
        }
        // "XX" closes this module's records even when no connector was installed.
        writer.Write("XX");
      }
      else
      {
        throw new Exception("Install '" + this.Label + "': Unexpected version.");
      }

      // The out values are assigned only on the success path. Any exception above propagates to
      // the caller instead.
      warnings = warnings2.ToArray();
      postInstallers = postInstallers2.ToArray();

      return result;
    }

    // ----------

    private static void RegisterProduct(string id, string name, string stringId, string category, string version, string targets, string location)
    {
      // Writes under HKEY_LOCAL_MACHINE, which normally needs elevated rights. The id's subtree is
      // deleted first, with no error if it is absent, so values from an earlier install cannot
      // linger.
      using (RegistryKey pathKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\DorreNia"))
      {
        pathKey.DeleteSubKeyTree(id, false);   // Remove existing key if present
        using (RegistryKey registerKey = pathKey.CreateSubKey(id))
        {
          registerKey.SetValue("Category", category);
          registerKey.SetValue("Name", stringId);
          registerKey.SetValue("DisplayName", name);
          registerKey.SetValue("InstallLocation", location);
          registerKey.SetValue("Version", version);
          registerKey.SetValue("Targets", targets);
        }
      }
    }

    /// <summary>
    /// Runs RegAscSc.exe from the given bin folder with the .inf's folder as working directory. For
    /// example, the arguments are /f "Conn.inf" /s. Returns true only when the tool exists and
    /// exits with code 0. WaitForExit has no timeout, so the install waits as long as the tool
    /// runs.
    /// </summary>
    private bool Register(string exeBinFolder, string infFileName)
    {
      Process process = new Process();
      process.StartInfo.FileName = System.IO.Path.Combine(exeBinFolder, "RegAscSc.exe");
      process.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(infFileName);
      process.StartInfo.Arguments = string.Join(" ", new string[]{ "/f \"" + Path.GetFileName(infFileName) + "\"", "/s" });
      process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

      // Starts RegAscSc.exe and waits for the process to terminate.
      if (File.Exists(process.StartInfo.FileName))
      {
        process.Start();
        process.WaitForExit();

        return 0 == process.ExitCode;
      }

      return false;
    }
  }
}
