using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.Common;

// The runs share the common application data folder (/usr/share under Mono).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>
    /// A run of Installer.exe under Mono in a working folder of its own, with its own registry and
    /// HOME: the package C:\CaptureBites\I\NAME holds Installer.exe, Modules.Settings and the
    /// payload. Program Files is the working folder under Mono, the common application data folder
    /// is /usr/share, whose DorreNia and Kofax entries each run clears.
    /// </summary>
    internal sealed class Run : IDisposable
    {
        public static readonly string Repository = FindRepository();
        public static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public readonly string Name;
        public readonly string Folder;
        public readonly string Home;
        public readonly string Registry;
        public readonly string Package;
        public string Output;

        public Run(string name = "Test")
        {
            ClearCommonData();
            Name = name;
            Folder = Path.Combine(Path.Combine(Path.GetTempPath(), "Installer.Tests"), Guid.NewGuid().ToString("N"));
            Home = At("home");
            Registry = At("registry");
            Package = At(@"C:\CaptureBites\I", name);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Registry);
            Directory.CreateDirectory(Package);
            string build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new[] { "Installer.exe", "Installer.exe.config" }.Concat(Directory.GetFiles(build, "System.*.dll").Select(Path.GetFileName)))
                File.Copy(Path.Combine(build, file), Path.Combine(Package, file));
        }

        public string At(params string[] parts)
        {
            return Path.Combine(new[] { Folder }.Concat(parts).ToArray());
        }

        public string Payload(params string[] parts)
        {
            return Path.Combine(new[] { Package }.Concat(parts).ToArray());
        }

        public static string Common(params string[] parts)
        {
            return Path.Combine(new[] { CommonData }.Concat(parts).ToArray());
        }

        public static string Write(string fileName, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text);
            return fileName;
        }

        public static string Copy(string source, string fileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.Copy(source, fileName, true);
            return fileName;
        }

        /// <summary>
        /// A package description of format 2 with the demo files flag and the modules, each its
        /// TypeId and its values, as the installer builder writes it.
        /// </summary>
        public void Describe(bool includeDemoFiles, params object[] modules)
        {
            Values(Payload("Modules.Settings"), new object[] { 2, "DorreNia", Name, "1.0", "Welcome", "Extra", "Help", includeDemoFiles }.Concat(modules).Concat(new object[] { Guid.Empty }).ToArray());
        }

        public static void Values(string fileName, params object[] values)
        {
            using (TextSerializer writer = new TextSerializer(File.Create(fileName)))
                foreach (object value in values)
                {
                    if (value is int)
                        writer.Write((int)value);
                    else if (value is bool)
                        writer.Write((bool)value);
                    else if (value is Guid)
                        writer.Write((Guid)value);
                    else if (value is string[])
                        writer.Write((string[])value);
                    else
                        writer.Write((string)value);
                }
        }

        /// <summary>
        /// Runs mono Installer.exe (by default /d NAME /s) in the working folder; the exit code.
        /// </summary>
        public int Install(params string[] arguments)
        {
            return Start(0 == arguments.Length ? new[] { "/d", Name, "/s" } : arguments).Wait();
        }

        public Process Start(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Payload("Installer.exe") + "\" " + string.Join(" ", arguments))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            Process process = Process.Start(start);
            process.ErrorDataReceived += (sender, e) => Output += e.Data + "\n";
            process.OutputDataReceived += (sender, e) => Output += e.Data + "\n";
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Mono's process start turns the backslashes of an exe's path into slashes: a link at
        /// that path to the file named with backslashes lets the installed file run.
        /// </summary>
        public static string Mapped(string fileName)
        {
            string mapped = fileName.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(mapped));
            Command("ln", "-s \"" + fileName + "\" \"" + mapped + "\"");
            return mapped;
        }

        public static void Command(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        public string Error
        {
            get { return File.Exists(At(@".\Error.txt")) ? File.ReadAllText(At(@".\Error.txt")) : null; }
        }

        /// <summary>
        /// The install record, every value as text.
        /// </summary>
        public string[] Record()
        {
            List<string> values = new List<string>();
            using (TextDeserializer reader = new TextDeserializer(File.OpenRead(Common("DorreNia", Name + ".Settings"))))
                try
                {
                    while (true)
                        values.Add(reader.ReadString());
                }
                catch (EndOfStreamException)
                {
                }
            return values.ToArray();
        }

        /// <summary>
        /// A value of HKLM\key as Mono keeps it: values.xml in the key's lower-case folder.
        /// </summary>
        public string RegistryValue(string key, string valueName)
        {
            string file = Path.Combine(Path.Combine(Path.Combine(Registry, "LocalMachine"), key.ToLowerInvariant().Replace('\\', '/')), "values.xml");
            XElement value = File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(element => valueName == (string)element.Attribute("name")) : null;
            return null == value ? null : value.Value;
        }

        /// <summary>
        /// A product registered under HKLM\SOFTWARE\DorreNia\id: Category, Name, DisplayName,
        /// InstallLocation, Version and Targets.
        /// </summary>
        public string[] Product(string id)
        {
            return new[] { "Category", "Name", "DisplayName", "InstallLocation", "Version", "Targets" }.Select(name => RegistryValue(@"SOFTWARE\DorreNia\" + id, name)).ToArray();
        }

        public void SetRegistry(string key, params string[] namesAndValues)
        {
            string folder = Path.Combine(Path.Combine(Registry, "LocalMachine"), key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            new XElement("values", Enumerable.Range(0, namesAndValues.Length / 2).Select(i => new XElement("value", new XAttribute("name", namesAndValues[2 * i]), new XAttribute("type", "string"), namesAndValues[2 * i + 1]))).Save(Path.Combine(folder, "values.xml"));
        }

        /// <summary>
        /// Stands in for an installed Kofax Express: its registry values and its bin and database
        /// folders in the working folder.
        /// </summary>
        public void Express(string version, string installationType = "StandAlone")
        {
            Directory.CreateDirectory(At("Express", "bin"));
            Directory.CreateDirectory(At("Express", "db"));
            SetRegistry(@"SOFTWARE\Kofax\Express", "Version", version, "InstallPath", At("Express", "bin"), "DatabasePath", At("Express", "db"), "InstallationType", installationType);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
            ClearCommonData();
        }

        private static void ClearCommonData()
        {
            foreach (string entry in Directory.GetFileSystemEntries(CommonData).Where(entry => Path.GetFileName(entry).StartsWith("DorreNia") || Path.GetFileName(entry).StartsWith("Kofax")))
                if (Directory.Exists(entry))
                    Directory.Delete(entry, true);
                else
                    File.Delete(entry);
        }

        private static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    internal static class ProcessExtensions
    {
        public static int Wait(this Process process)
        {
            if (!process.WaitForExit(120000))
                process.Kill();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
