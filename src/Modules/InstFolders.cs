/*
 * Lists folders to copy and installs them. Deserialize builds the list from a version-1000 stream.
 * Description resolves each folder's two destination expressions with the current user and
 * computer names to build a readable summary. Install copies each selected folder's payload into
 * every destination that resolves to a non-empty path. The parameterless constructor leaves
 * m_Folders null, so an instance made that way is only for calling Deserialize.
 */
using CreateInstaller.Common;
using Installer.Common;
using Installer.Evaluate.Destination;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Installer.Modules
{
  public class InstFolders : IModule, ISerializable
  {
    /// <summary>
    /// Set to 1000 by Deserialize. Install throws for any other value, including the 0 left by the
    /// parameterless constructor.
    /// </summary>
    private readonly int m_InstallVersion;

    /// <summary>
    /// The position of a folder in this array is also its slot in the selected array and the name
    /// of its payload subfolder under Install's folder argument.
    /// </summary>
    internal readonly InstFolder[] m_Folders;

    public System.Guid TypeId
    {
      // A new Guid is parsed on every get, but all of them compare equal.
      get { return new Guid("{5B94850F-5F76-4A8B-AEF0-8DA37DE3A2E7}"); }
    }

    public string Label
    {
      get { return "Windows,Folders"; }
    }

    public string Category
    {
      get { return "Module"; }
    }

    public int Count
    {
      get { return m_Folders.Length; }
    }

    public string[][] Description
    {
      get
      {
        // The result has two rows: a single summary line first, then one line per folder. For
        // example, Source "C:\build\Data" with destinations resolving to "C:\X" and "" gives "Data
        // in C:\X". If both resolve empty, it gives "Data in ".
        List<string> descriptions = new List<string>();
        foreach (InstFolder folder in m_Folders)
        {
          List<string> destinations = new List<string>();
          Tuple<string[], EvaluateText.Syntax>[] destinations2 = new Tuple<string[], EvaluateText.Syntax>[]
          {
            new Tuple<string[], EvaluateText.Syntax>(folder.Destination1, EvaluateText.Syntax.WindowsPath),
            new Tuple<string[], EvaluateText.Syntax>(folder.Destination2, EvaluateText.Syntax.WindowsPath)
          };
          // Destination1 and Destination2 are evaluated in that order, and empty results are
          // dropped, just as Install does.
          foreach (string directory in destinations2.Select(destination => new EvaluateDestination(destination.Item1, destination.Item2)).Select(evaluateDestination => evaluateDestination.Evaluate(Utilities.UserName, Utilities.ComputerName)).Where(directory => !string.IsNullOrEmpty(directory)))
          {
            destinations.Add(directory);
          }
          descriptions.Add(System.IO.Path.GetFileName(folder.Source) + " in " + string.Join(" and ", destinations));
        }

        // The singular is used only for exactly one folder, so zero gives "0 folders".
        return new string[][]
        {
          new string[]
          {
            m_Folders.Length.ToString() + " " + (1 == m_Folders.Length ? "folder" : "folders")
          },
          descriptions.ToArray()
        };
      }
    }

    public string[] Targets
    {
      // One empty string per folder, so Targets lines up index for index with Selection and
      // Description[1].
      get { return m_Folders.Select(folder => string.Empty).ToArray(); }
    }

    // ----------

    public InstFolders()
    {
    }

    public InstFolders(int installVersion, InstFolder[] folders)
    {
      this.m_InstallVersion = installVersion;
      this.m_Folders = folders;
    }

    // ----------

    public ISerializable Deserialize(TextDeserializer reader)
    {
      // Stream layout is the Int32 version, an Int32 count, then that many InstFolder records.
      if (1000 == reader.ReadInt32())
      {
        int count = reader.ReadInt32();
        // A count of 0 gives an empty list. A negative count makes the array allocation throw.
        InstFolder[] folders = new InstFolder[count];
        for (int ix = 0; ix < count; ix++)
        {
          folders[ix] = InstFolder.Deserialize(reader);
        }
        return new InstFolders(1000, folders);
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
      // Every folder starts selected or unselected according to includeDemoFiles.
      return Enumerable.Range(0, Count).Select(selected => includeDemoFiles).ToArray();
    }

    public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
    {
      bool result = false;

      warnings = new string[] { };
      postInstallers = new Tuple<string, string>[] { };

      if (1000 == m_InstallVersion)
      {
        // The 2000 marker is written before the loop, so it is written even when nothing is
        // selected.
        writer.Write(2000);
        for (int ix = 0; ix < m_Folders.Length; ix++)
        {
          // selected must be at least as long as m_Folders. result becomes true when any folder is
          // selected, even if none of its destinations resolve.
          if (selected[ix])
          {
            result = true;

            InstFolder folder1 = m_Folders[ix];
            // For example, the folder at index 2 is read from "<folder>\2".
            string source = System.IO.Path.Combine(folder, ix.ToString());
            Tuple<string[], EvaluateText.Syntax>[] destinations = new Tuple<string[], EvaluateText.Syntax>[]
            {
              new Tuple<string[], EvaluateText.Syntax>(folder1.Destination1, EvaluateText.Syntax.WindowsPath),
              new Tuple<string[], EvaluateText.Syntax>(folder1.Destination2, EvaluateText.Syntax.WindowsPath)
            };
            foreach (string destination in destinations.Select(destination1 => new EvaluateDestination(destination1.Item1, destination1.Item2)).Select(evaluateDestination => evaluateDestination.Evaluate(Utilities.UserName, Utilities.ComputerName)).Where(directory => !string.IsNullOrEmpty(directory)))
            {
              // An existing destination is cleared first only when the folder's Error value is
              // Replace. Otherwise the copy goes over the existing contents.
              if (System.IO.Directory.Exists(destination) && InstFolder.ErrorMode.Replace == folder1.Error)
              {
                Utilities.DeleteDirectory(destination);
              }

              // When both destinations resolve, the same source is copied twice, once into each.
              Utilities.CopyDirectory(source, destination, null);
            }
          }
        }
      }
      else
      {
        throw new Exception("Install '" + this.Label + "': Unexpected version.");
      }

      return result;
    }
  }
}
