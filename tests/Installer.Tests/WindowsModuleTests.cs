/*
 * Installs packages silently through Run.Install and checks what each module leaves behind: files
 * and folder trees under HOME, programs in the working folder, values in Mono's XML registry,
 * shell links, merged settings XML and the install record. Each test describes the package with
 * Run.Describe and writes the payload of the Nth module under folder N. It then installs with /d
 * NAME /s and asserts exit code 0, with the output and Error.txt as the failure message. Every
 * record checked here starts with 0, the module id and 2000 for the 1000 described, and ends with
 * Guid.Empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Installer.Common;
using Xunit;

namespace Installer.Tests
{
    public class WindowsModuleTests
    {
        /// <summary>
        /// Module type ids, passed to Describe as the first value of each module.
        /// </summary>
        private static readonly Guid Files = new Guid("FB228DB0-2689-45D9-A13C-1E214253F4DB");
        private static readonly Guid Folders = new Guid("5B94850F-5F76-4A8B-AEF0-8DA37DE3A2E7");
        private static readonly string[] None = new string[0];
        private static readonly string[] Targets = { "Windows" };

        /// <summary>
        /// HOME/Desktop, where {FPDt} destinations land in these runs.
        /// </summary>
        private static string Desktop(Run run, params string[] parts)
        {
            return Path.Combine(new[] { run.Home, "Desktop" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Path of an application's exe relative to the working folder, which acts as Program Files
        /// under Mono; the product's InstallLocation is expected to hold this same path.
        /// </summary>
        private static string Programs(string stringId, string exe)
        {
            return Path.Combine(Path.Combine(@"DorreNia\Programs", stringId), exe);
        }

        // XDocument.Load(path) goes through a Uri, which turns the backslashes of the name into slashes.
        private static XDocument Load(string fileName)
        {
            using (Stream stream = File.OpenRead(fileName))
                return XDocument.Load(stream);
        }

        [Fact]
        public void InstFilesInstallsADataFileWithItsOdbcDataSourceAndTheSQLiteDriver()
        {
            using (Run run = new Run())
            {
                // One file, data.sqlite, goes to {FPDt}/Data, ending in true where the other file
                // entries in these tests end in false; with it, the driver and an ODBC data source
                // are registered as well.
                run.Describe(true, Files, 1000, 1, 0, "data.sqlite", new[] { "{FPDt}", "Data" }, None, 0, true);
                Run.Write(run.Payload("0", "0"), "database");
                // The driver is taken from the package root, not from the module's folder 0.
                Run.Write(run.Payload("sqlite3odbc.dll"), "driver");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                string data = Desktop(run, "Data", "data.sqlite");
                // The driver goes to a fixed folder relative to the working folder, and the
                // registry values hold that same relative path.
                string driver = Path.Combine(Path.Combine(@"DorreNia\Drivers", "SQLite"), "sqlite3odbc.dll");
                Assert.Equal("database", File.ReadAllText(data));
                Assert.Equal("driver", File.ReadAllText(run.At(driver)));
                string driverKey = @"SOFTWARE\ODBC\ODBCINST.INI\SQLite CB ODBC Driver";
                // Driver and Setup both name the driver file; UsageCount is 1 after one install.
                Assert.Equal(new[] { driver, driver, "1" }, new[] { "Driver", "Setup", "UsageCount" }.Select(value => run.RegistryValue(driverKey, value)));
                Assert.Equal("Installed", run.RegistryValue(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers", "SQLite CB ODBC Driver"));
                // The data source is named after the data file without its extension: data.sqlite
                // gives ODBC.INI\data, and its Database value is the full installed path.
                Assert.Equal(driver, run.RegistryValue(@"SOFTWARE\ODBC\ODBC.INI\data", "Driver"));
                Assert.Equal(data, run.RegistryValue(@"SOFTWARE\ODBC\ODBC.INI\data", "Database"));
                Assert.Equal("SQLite CB ODBC Driver", run.RegistryValue(@"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources", "data"));
                Assert.Equal(new[] { "0", Files.ToString(), "2000", Guid.Empty.ToString() }, run.Record());
            }
        }

        [Fact]
        public void InstFoldersCopiesEachFolderTreeToBothDestinations()
        {
            using (Run run = new Run())
            {
                // One folder entry, Samples, with two destination arrays; its whole tree is copied
                // to each destination.
                run.Describe(true, Folders, 1000, 1, 0, "Samples", new[] { "{FPDc}", "{SUN}" }, new[] { "{FPDC}", "Samples" }, 0);
                Run.Write(run.Payload("0", "0", "Top.txt"), "top");
                Run.Write(run.Payload("0", "0", "Sub", "Deep", "Leaf.txt"), "leaf");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // The two arrays resolve to HOME/<user name> and a folder under Desktop; each one
                // receives Top.txt and the nested Sub/Deep/Leaf.txt.
                foreach (string destination in new[] { Path.Combine(run.Home, Environment.UserName), Desktop(run, "DorreNia", "Samples") })
                {
                    Assert.Equal("top", File.ReadAllText(Path.Combine(destination, "Top.txt")));
                    Assert.Equal("leaf", File.ReadAllText(Path.Combine(destination, "Sub", "Deep", "Leaf.txt")));
                }
                Assert.Equal(new[] { "0", Folders.ToString(), "2000", Guid.Empty.ToString() }, run.Record());
            }
        }

        [Fact]
        public void ExistingDestinationsAreReplacedMergedOrKeptAndDestinationsWithoutValueAreDropped()
        {
            using (Run run = new Run())
            {
                // Files has Replaced.txt with mode 0 and Kept.txt with mode 1. Folders has A with
                // mode 0 and B with mode 1, and the {FPDt} array of each is the one checked under
                // Desktop.
                run.Describe(true,
                    Files, 1000, 2, 0, "Replaced.txt", new[] { "{FPDt}" }, None, 0, false, 0, "Kept.txt", new[] { "{FPDt}" }, None, 1, false,
                    Folders, 1000, 2, 0, "A", new[] { "{FPCD}", "A" }, new[] { "{FPDt}", "A" }, 0, 0, "B", None, new[] { "{FPDt}", "B" }, 1);
                // Payload files are module 0's files 0 and 1 and module 1's folders 0 and 1;
                // payload files say "new" and existing Desktop files say "old", so each assert
                // shows which side survived.
                foreach (string file in new[] { "0/0", "0/1", "1/0/New.txt", "1/1/New.txt" })
                    Run.Write(run.Payload(file.Split('/')), "new");
                foreach (string file in new[] { "Replaced.txt", "Kept.txt", "A/Old.txt", "A/New.txt", "B/Old.txt", "B/New.txt" })
                    Run.Write(Desktop(run, file.Split('/')), "old");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // A file with mode 0 is replaced; one with mode 1 keeps its existing content.
                Assert.Equal("new", File.ReadAllText(Desktop(run, "Replaced.txt")));
                Assert.Equal("old", File.ReadAllText(Desktop(run, "Kept.txt")));
                // Folder mode 0 replaces the whole folder, so A loses Old.txt; mode 1 merges, so B
                // keeps Old.txt and gains New.txt.
                Assert.Equal(new[] { "New.txt" }, Directory.GetFiles(Desktop(run, "A")).Select(Path.GetFileName));
                Assert.Equal("new", File.ReadAllText(Desktop(run, "A", "New.txt")));
                Assert.Equal("old", File.ReadAllText(Desktop(run, "B", "Old.txt")));
                Assert.Equal("new", File.ReadAllText(Desktop(run, "B", "New.txt")));
            }
        }

        [Fact]
        public void WinBarCodeGeneratorInstallsTheApplicationAndMergesItsProfilesIntoTheSettings()
        {
            using (Run run = new Run())
            {
                Guid module = new Guid("436745C2-894B-46CD-86DE-62613A89DEB1");
                // The values are the Targets array, the payload folder BA holding the exe, the
                // display name, the product id BCG, the program folder name, the category, the exe
                // name, the version, the profile folder BP and the profile names to take, then XX.
                run.Describe(true, module, 1000, Targets, "BA", "Bar Code Generator", "BCG", "BarCodeGenerator", "Applications", "BarCodeGenerator.exe", "2.0", "BP", new[] { "P1", "P2" }, "XX");
                Run.Write(run.Payload("0", "BA", "BarCodeGenerator.exe"), "exe");
                // Settings.xml offers P1, P2 and P3, but only the names listed in the description
                // end up in the installed settings.
                Run.Write(run.Payload("0", "BP", "Settings.xml"), "<BarCodeGeneratorSettings><Profiles><I><Name>P1</Name></I><I><Name>P2</Name></I><I><Name>P3</Name></I></Profiles></BarCodeGeneratorSettings>");
                string exe = Programs("BarCodeGenerator", "BarCodeGenerator.exe");
                string settings = Path.Combine(Utilities.GetSpecialName(Utilities.SpecialName.ModuleDataDirectory, "BarCodeGenerator"), "BarCodeGeneratorSettings.xml");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal("exe", File.ReadAllText(run.At(exe)));
                Assert.True(File.Exists(Desktop(run, "Bar Code Generator.lnk")));
                Assert.True(File.Exists(run.At("DorreNia", "Bar Code Generator.lnk")));
                // Run.Product reads the category, program folder name, display name, exe path,
                // version and targets in that order.
                Assert.Equal(new[] { "Applications", "BarCodeGenerator", "Bar Code Generator", exe, "2.0", "Windows" }, run.Product("BCG"));
                // Arrays go into the record as a count followed by their items: Targets as 1,
                // Windows and the profiles as 2, P1, P2.
                Assert.Equal(new[] { "0", module.ToString(), "2000", "1", "Windows", "BA", "Bar Code Generator", "BCG", "BarCodeGenerator", "Applications", "BarCodeGenerator.exe", "2.0", "BP", "2", "P1", "P2", "XX", Guid.Empty.ToString() }, run.Record());
                XDocument document = Load(settings);
                // The installed settings carry Dpi 600, although the payload's Settings.xml has no
                // such attribute.
                Assert.Equal("600", (string)document.Root.Attribute("Dpi"));
                Assert.Equal(new[] { "P1", "P2" }, document.Root.Elements("Profiles").Elements("I").Select(profile => (string)profile.Element("Name")));

                // A second install keeps the user's profiles and replaces its own.
                document.Root.Element("Profiles").AddFirst(new XElement("I", new XElement("Name", "Mine")));
                // File.Create truncates the file, so the saved document replaces the settings
                // whole.
                using (Stream stream = File.Create(settings))
                    document.Save(stream);
                Assert.True(0 == run.Install(), run.Output + run.Error);
                // Mine stays first, while P1 and P2 are replaced instead of added a second time.
                Assert.Equal(new[] { "Mine", "P1", "P2" }, Load(settings).Root.Elements("Profiles").Elements("I").Select(profile => (string)profile.Element("Name")));
            }
        }

        [Fact]
        public void WinCreateInstallerInstallsTheApplicationAndItsHtmlTemplates()
        {
            using (Run run = new Run())
            {
                Guid module = new Guid("5A41BEE5-BE59-4116-9C75-8770C7B514C1");
                // Here the version comes before Targets and there is no profile folder; demo files
                // are off.
                run.Describe(false, module, 1000, "CI", "Create Installer", "CI1", "CreateInstaller", "Applications", "CreateInstaller.exe", "3.0", Targets, "XX");
                Run.Write(run.Payload("0", "CI", "CreateInstaller.exe"), "exe");
                // HT is not named in the description, yet its tree ends up in HTML Templates under
                // the module's ModuleDataDataDirectory.
                Run.Write(run.Payload("0", "HT", "Letter", "Page.html"), "<html/>");
                string exe = Programs("CreateInstaller", "CreateInstaller.exe");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal("exe", File.ReadAllText(run.At(exe)));
                Assert.Equal("<html/>", File.ReadAllText(Path.Combine(Utilities.GetSpecialName(Utilities.SpecialName.ModuleDataDataDirectory, "CreateInstaller"), "HTML Templates", "Letter", "Page.html")));
                Assert.True(File.Exists(Desktop(run, "Create Installer.lnk")));
                Assert.True(File.Exists(run.At("DorreNia", "Create Installer.lnk")));
                Assert.Equal(new[] { "Applications", "CreateInstaller", "Create Installer", exe, "3.0", "Windows" }, run.Product("CI1"));
                // Targets again appear as 1, Windows, placed after the version as in the
                // description.
                Assert.Equal(new[] { "0", module.ToString(), "2000", "CI", "Create Installer", "CI1", "CreateInstaller", "Applications", "CreateInstaller.exe", "3.0", "1", "Windows", "XX", Guid.Empty.ToString() }, run.Record());
            }
        }

        [Fact]
        public void WinMailMatcherReplacesTheApplicationFolderAndWritesShellLinks()
        {
            using (Run run = new Run())
            {
                Guid module = new Guid("A9F5C18C-8E60-4A6B-8FAB-E1E35D1D853E");
                run.Describe(false, module, 1000, "MM", "Mail Matcher", "MM1", "MailMatcher", "Applications", "MailMatcher.exe", "4.0", Targets, "XX");
                Run.Write(run.Payload("0", "MM", "MailMatcher.exe"), "exe");
                string exe = Programs("MailMatcher", "MailMatcher.exe");
                // A file that sits in the program folder before installing.
                Run.Write(run.At(Programs("MailMatcher", "Stale.txt")), "old");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // Only the exe remains, because the application folder is replaced rather than
                // merged.
                Assert.Equal(new[] { "MailMatcher.exe" }, Directory.GetFiles(run.At(Path.GetDirectoryName(exe))).Select(Path.GetFileName));
                Assert.Equal(new[] { "Applications", "MailMatcher", "Mail Matcher", exe, "4.0", "Windows" }, run.Product("MM1"));
                Assert.Equal(new[] { "0", module.ToString(), "2000", "MM", "Mail Matcher", "MM1", "MailMatcher", "Applications", "MailMatcher.exe", "4.0", "1", "Windows", "XX", Guid.Empty.ToString() }, run.Record());
                foreach (string link in new[] { Desktop(run, "Mail Matcher.lnk"), run.At("DorreNia", "Mail Matcher.lnk") })
                {
                    byte[] bytes = File.ReadAllBytes(link);
                    // The first 20 bytes of each link must equal this fixed sequence, and the
                    // exe's relative path must appear in the link followed by a NUL.
                    Assert.Equal(new byte[] { 0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 }, bytes.Take(20));
                    Assert.Contains(exe + "\0", Encoding.UTF8.GetString(bytes));
                }
            }
        }
    }
}
