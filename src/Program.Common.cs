/*
 * Serves as the installer's entry point. Main chooses where the settings come from: a file picked
 * by the /d argument, or embedded native resources when resource 100 is the single byte 1.
 * Deserialize reads the header fields for settings versions 0 to 2. DeserializeModules reads a
 * list of modules, each found by its id among the prototypes in AllModules, and the results go to
 * MainForm, which runs the UI. Errors while reading go to Error.txt in silent mode and to a
 * message box otherwise.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Installer.Common;
using Installer.Modules;

namespace Installer
{
    internal static class Program
    {
        /// <summary>
        /// Prototype instances used only for their TypeId and Deserialize when matching ids read
        /// from settings. A module type missing here cannot be loaded.
        /// </summary>
        public static readonly IModule[] AllModules = new IModule[]
        {
            new InstFiles(),
            new InstFolders(),
            new KcConnectors(),
            new KxpAutoBites(),
            new KxpCommander(),
            new KxpConnectors(),
            new KxpJobsBatches(),
            new KxpScannerProfiles(),
            new WinBarCodeGenerator(),
            new WinCreateInstaller(),
            new WinMailMatcher(),
            new WinMetaServerAdmin(),
            new WinMetaServerSearchablePdf(),
            new WinMetaServerServer(),
            new WinMetaServerValidate(),
        };

        private enum ExitCode
        {
            Success = 0,
            Failed = 1,
        }

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Set to Failed first, so an exception swallowed by the catch below leaves the
                // process reporting failure.
                Environment.ExitCode = (int)ExitCode.Failed;

                string disk = null;
                bool silent = false;
                for (int i = 0; i < args.Length; ++i)
                    switch (args[i].ToLower())
                    {
                        case "/d":
                            // If /d is the last argument, reading args[i + 1] throws and the outer
                            // catch ends the program silently. Its value is also tested by the
                            // switch on the next pass.
                            disk = args[i + 1];
                            break;
                        case "/s":
                            silent = true;
                            break;
                    }

                if (!String.IsNullOrEmpty(disk))
                {
                    // For example, "/d 7" opens Modules.Settings inside folder 7 under the fixed
                    // root.
                    using (Stream stream = new FileStream(Path.Combine(Path.Combine(@"C:\CaptureBites\I", disk), "Modules") + ".Settings", FileMode.Open, FileAccess.Read))
                        Deserialize(true, silent, stream);
                }
                else
                {
                    byte[] customInstaller = Common.NativeResources.Load(100);
                    // Resource 100 is a flag: only a single byte equal to 1 makes resource 101
                    // load as settings. Otherwise Main returns without showing anything.
                    if (customInstaller.Length == 1 && customInstaller[0] == 1)
                    {
                        using (MemoryStream stream = new MemoryStream(Common.NativeResources.Load(101)))
                            Deserialize(false, silent, stream);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Deserialize(bool fromDisk, bool silent, Stream stream)
        {
            using (var reader = new TextDeserializer(stream))
                Deserialize(fromDisk, silent, reader);
        }

        private static void Deserialize(bool fromDisk, bool silent, TextDeserializer reader)
        {
            // Set before reading, so the error caption still has text if the header fails to load.
            string productName = "Installer";
            string applicationName = String.Empty;

            try
            {
                int version = reader.ReadInt32();
                switch (version)
                {
                    // Version 0 has no demo-files flag, which passes false, and no version string.
                    case 0:
                        productName = reader.ReadString();
                        applicationName = reader.ReadString();
                        string welcome = reader.ReadString();
                        string extra = reader.ReadString();
                        string help = reader.ReadString();
                        IModule[] modules0 = DeserializeModules(reader);
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm(fromDisk, silent, productName, applicationName, String.Empty, welcome, extra, help, false, modules0));
                        break;

                    // Version 1 adds the demo-files flag after the help text.
                    case 1:
                        productName = reader.ReadString();
                        applicationName = reader.ReadString();
                        string welcome1 = reader.ReadString();
                        string extra1 = reader.ReadString();
                        string help1 = reader.ReadString();
                        bool includeDemoFiles1 = reader.ReadBoolean();
                        IModule[] modules1 = DeserializeModules(reader);
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm(fromDisk, silent, productName, applicationName, String.Empty, welcome1, extra1, help1, includeDemoFiles1, modules1));
                        break;

                    // Version 2 also reads a version string between the application name and the
                    // welcome text. The read order must match the writer exactly.
                    case 2:
                        productName = reader.ReadString();
                        applicationName = reader.ReadString();
                        string version2 = reader.ReadString();
                        string welcome2 = reader.ReadString();
                        string extra2 = reader.ReadString();
                        string help2 = reader.ReadString();
                        bool includeDemoFiles2 = reader.ReadBoolean();
                        IModule[] modules2 = DeserializeModules(reader);
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm(fromDisk, silent, productName, applicationName, version2, welcome2, extra2, help2, includeDemoFiles2, modules2));
                        break;

                    default:
                        throw new Exception("Deserialization: Unexpected version.");
                }
            }
            catch (Exception exception)
            {
                if (silent)
                {
                    File.WriteAllText(@".\Error.txt", exception.Message);
                    Environment.ExitCode = (int)ExitCode.Failed;
                }
                else
                    MessageBox.Show(exception.Message, productName + "  " + applicationName);
            }
        }

        /// <summary>
        /// Reads id and module pairs until it reads default(Guid), which ends the list. Each
        /// module's data must follow its id directly, because the reader is shared.
        /// </summary>
        private static IModule[] DeserializeModules(TextDeserializer reader)
        {
            var modules = new System.Collections.Generic.List<IModule>();
            while (true)
            {
                var id = reader.ReadGuid();
                if (default(Guid) == id)
                    break;

                modules.Add(DeserializeModule(reader, id));
            }
            return modules.ToArray();
        }

        /// <summary>
        /// An unknown id throws, because its data cannot be skipped. The exception reaches the
        /// catch in Deserialize and aborts the whole load.
        /// </summary>
        internal static IModule DeserializeModule(TextDeserializer reader, Guid moduleId)
        {
            foreach (var candidate in AllModules)
            {
                if (moduleId.Equals(candidate.TypeId))
                    return (IModule)candidate.Deserialize(reader);
            }
            throw new Exception(String.Format("Unable to deserialize module with Id: {0}", moduleId));
        }
    }
}
