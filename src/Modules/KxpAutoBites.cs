/*
 * Installs an optional application plus a list of job profiles. Selection slots put the
 * application at index 0 when it is included, and the profiles follow, shifted by one. Deserialize
 * reads the target list, then tagged "AB" and "JP" sections until "XX". Install writes the same
 * layout back for what it actually installed. Install requires the expressBin folder to exist, a
 * valid target, and a named process not to be running.
 */
using Installer.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Installer.Modules
{
  public class KxpAutoBites : IModule, ISerializable
  {
    private readonly int m_InstallVersion;

    /// <summary>
    /// Set only when an "AB" section is read. It adds one selection slot at index 0.
    /// </summary>
    private readonly bool m_IncludeApplication;
    private readonly string m_ApplicationName;
    private readonly string m_ApplicationId;
    /// <summary>
    /// Keeps the default from Deserialize when no "AB" section exists. It also names the Data
    /// folder under which profiles are installed.
    /// </summary>
    private readonly string m_ApplicationStringId;
    private readonly string m_ApplicationCategory;
    private readonly string m_ApplicationExe;
    /// <summary>
    /// The whole list is checked by AnyValidTarget, but Targets uses only element [0].
    /// </summary>
    private readonly string[] m_ApplicationTargets;
    /// <summary>
    /// Each name is a relative path whose first segment decides where the profile is placed.
    /// </summary>
    private readonly string[] m_ProfileNames;
    /// <summary>
    /// Null when no "AB" section was read. It is only parsed when the application is installed.
    /// </summary>
    private readonly string m_Version;

    public System.Guid TypeId
    {
      get { return new Guid("{A121DB81-5CE3-4DE9-85A8-607D0F799D59}"); }
    }

    public string Label
    {
      get { return "Express,Applications"; }
    }

    public string Category
    {
      get { return "Module"; }
    }

    public int Count
    {
      // For example, with the application and 3 profiles, Count is 4.
      get { return (m_IncludeApplication ? 1 : 0) + m_ProfileNames.Length; }
    }

    public string[][] Description
    {
      get
      {
        System.Collections.Generic.List<string> descriptions = new System.Collections.Generic.List<string>();
        if (m_IncludeApplication)
        {
          descriptions.Add("Application");
        }

        foreach (string profile in m_ProfileNames)
        {
          descriptions.Add("Job profile: " + profile);
        }

        // The application name is prefixed only when the application is included. The count phrase
        // covers only the profiles.
        return new string[][] { new string[] { (m_IncludeApplication ? m_ApplicationName + ", " : "") + m_ProfileNames.Length.ToString() + " " + (1 == m_ProfileNames.Length ? "AutoBites job profile" : "AutoBites job profiles") }, descriptions.ToArray() }; 
      }
    }

    public string[] Targets
    {
      // One entry per Description[1] line, which equals Count, each repeating the first target. An
      // empty target list makes this throw.
      get { return Description[1].Select(description => m_ApplicationTargets[0]).ToArray(); }
    }

    // ----------

    public KxpAutoBites()
    {
    }

    public KxpAutoBites(int installVersion,
      bool includeApplication, string applicationName, string applicationId, string applicationStringId, string applicationCategory, string applicationExe,
        string[] applicationTargets, string[] profileNames, string version)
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

    // ----------

    public ISerializable Deserialize(TextDeserializer reader)
    {
      // The stream layout is the version, then the target array, then sections keyed by name until
      // "XX".
      if (1000 == reader.ReadInt32())
      {
        bool includeApplication = false;
        string applicationName = string.Empty;
        string applicationId = string.Empty;
        string applicationStringId = "AutoBites";
        string applicationCategory = string.Empty;
        string applicationExe = string.Empty;
        string[] applicationTargets = reader.ReadArrayString();
        string[] profileNames = new string[0];
        string version = null;

        string sectionName;
        // Section names other than "AB" and "JP" are ignored, and no data is read for them.
        while ("XX" != (sectionName = reader.ReadString()))
        {
          switch (sectionName)
          {
            case "AB":
              includeApplication = true;
              applicationName = reader.ReadString();
              applicationId = reader.ReadString();
              applicationStringId = reader.ReadString();
              applicationCategory = reader.ReadString();
              applicationExe = reader.ReadString();
              version = reader.ReadString();
              break;

            case "JP":
              // A later "JP" section replaces an earlier one.
              profileNames = reader.ReadArrayString();
              break;
          }
        }

        return new KxpAutoBites(1000, includeApplication, applicationName, applicationId, applicationStringId, applicationCategory, applicationExe, applicationTargets, profileNames, version);
      }

      throw new Exception("Deserialization: Unexpected version.");
    }

    public void Serialize(TextSerializer writer)
    {
      throw new Exception(); // Not used
    }

    // ----------

    private enum InstallMode
    {
      New,
      Older,
      Same,
      Newer
    }

    public bool[] Selection(bool includeDemoFiles)
    {
      // For example, with the application and 2 profiles and includeDemoFiles false, the result is
      // [true, false, false].
      bool[] result = new bool[Count];

      for (int ix = 0; ix < result.Length; ix++)
      {
        result[ix] = includeDemoFiles;
      }

      if (m_IncludeApplication)
      {
        result[0] = true;
      }

      return result;
    }

    public bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers)
    {
      bool result = false;

      warnings = new string[] { };
      postInstallers = new Tuple<string, string>[] { };

      if (1000 == m_InstallVersion)
      {
        // Directory.Exists is false for null or empty paths, so a missing expressBin also ends
        // here.
        if (!Directory.Exists(expressBin))
        {
          throw new Exception("Kofax Express is not installed.");
        }

        if (!Utilities.AnyValidTarget(m_ApplicationTargets, false))
        {
          throw new Exception("AutoBites: no valid target application installed, expecting " + string.Join("; ", m_ApplicationTargets));
        }

        if (0 != Process.GetProcessesByName("AutoBites").Length)
        {
          throw new Exception("Please close AutoBites and try again.");
        }

        writer.Write(2000);
        // The target list follows the 2000 marker, matching the array Deserialize reads first.
        writer.Write(m_ApplicationTargets);

        if (m_IncludeApplication && selected[0])
        {
          string programsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorreNia\\Express\\Programs");
          string applicationFolder = Path.Combine(programsFolder, m_ApplicationStringId);
          string filePath = Path.Combine(applicationFolder, m_ApplicationExe);
          // Same version rule as for connectors: the copy is skipped only when the installed exe
          // is newer, and any read or parse failure counts as New.
          InstallMode mode = InstallMode.New;
          if (File.Exists(filePath))
          {
            try
            {
              Version fromVersion = new Version(m_Version);
              Version toVersion = AssemblyName.GetAssemblyName(filePath).Version;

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

          if (InstallMode.Older != mode)
          {
            string source = Path.Combine(folder, "AB");
            string source2 = Path.Combine(folder, "FP");

            result = true;

            // The application folder is deleted before copying, so files dropped from the payload
            // do not remain.
            Utilities.DeleteDirectory(applicationFolder);
            Utilities.CopyDirectory(source, applicationFolder, null);
            // File processing configuration
            string destination2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Express\\Programs\\" + m_ApplicationStringId + "\\Data\\File Processing");
            // The file-processing configuration from "<folder>\FP" is not cleared first, so
            // existing files there stay unless overwritten.
            Utilities.CopyDirectory(source2, destination2, null);

            Utilities.CreateShortcuts(m_ApplicationName, filePath, -1, "", false);
            Utilities.RegisterProduct(m_ApplicationId, m_ApplicationName, m_ApplicationStringId, m_ApplicationCategory, m_Version, m_ApplicationTargets, filePath);

            // Fields are written in the order Deserialize reads them: name, id, stringId,
            // category, exe, version.
            writer.Write("AB");
            writer.Write(m_ApplicationName);
            writer.Write(m_ApplicationId);
            writer.Write(m_ApplicationStringId);
            writer.Write(m_ApplicationCategory);
            writer.Write(m_ApplicationExe);
            writer.Write(m_Version);
          }

          // Remove uninstaller
          Utilities.RemoveOldStyleUninstaller(m_ApplicationStringId, -1);
        }

        // Shifts profile indexes past the application's slot when it is present.
        int offset = m_IncludeApplication ? 1 : 0;
        System.Collections.Generic.List<string> jobs = new System.Collections.Generic.List<string>();
        for (int ix = 0; ix < m_ProfileNames.Length; ix++)
        {
          if (selected[ix + offset])
          {
            string profile = m_ProfileNames[ix];
            jobs.Add(profile);

            // For example, "System Jobs\Scan" resolves to "<Data>\System Jobs\Source Folder",
            // while "Invoices\Daily" resolves to "<Data>\Invoices\Daily".
            string profilesFolder = m_ProfileNames[ix].Split(new char[] { '\\' })[0];

            bool systemJobs = "System Jobs" == profilesFolder;

            string folder2;
            string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia\\Express\\Programs\\" + m_ApplicationStringId + "\\Data");
            if (systemJobs)
            {
              folder2 = Path.Combine(Path.Combine(rootFolder, profilesFolder), "Source Folder");
            }
            else
            {
              folder2 = Path.Combine(rootFolder, profile);
            }

            // The payload subfolder uses the profile index without the offset. Profile 0 comes
            // from "<folder>\0" even when selection slot 0 is the application.
            string source = Path.Combine(folder, ix.ToString());

            // A profile's own target is cleared before copying, so files from a profile installed
            // earlier do not remain. The "Source Folder" is shared by all "System Jobs" profiles,
            // so it is not cleared.
            if (!systemJobs) Utilities.DeleteDirectory(folder2);
            Utilities.CopyDirectory(source, folder2, null);
          }
        }

        // "JP" is written only when at least one profile was installed. Without it, Deserialize
        // keeps an empty profile list.
        if (0 < jobs.Count)
        {
          writer.Write("JP");
          writer.Write(jobs.ToArray());
        }

        writer.Write("XX");
      }
      else
      {
        throw new Exception("Install '" + this.Label + "': Unexpected version.");
      }

      // Only installing the application sets result. Installing profiles alone returns false.
      return result;
    }
  }
}
