/*
 * Runs the installer end to end in a scratch Run folder for the admin, operator, server and
 * searchable PDF modules. Each test writes a module description and its payload files, starts an
 * install, then checks the installed files, shortcuts, registry product values, started
 * post-installers and the record the install leaves. Run supplies the folders, the description and
 * registry writers and the process. The private helpers build workflow and task files, list
 * folders, locate server data, fake the post-installers with a shell script and read back shortcut
 * fields. Between two installs in one Run, Error.txt is deleted so that run.Error reflects only
 * the second install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Installer.Tests
{
    public class MetaServerModuleTests
    {
        /// <summary>
        /// Module type ids written into each description and expected back as the record's second
        /// entry.
        /// </summary>
        private static readonly Guid AdminType = new Guid("40C8834B-D573-406A-87CF-3F6D86E47E60");
        private static readonly Guid PdfType = new Guid("2B9154A0-E631-4E1D-9DE3-9AB30E48520D");
        private static readonly Guid ServerType = new Guid("80EFBAF5-0D50-40A7-9898-9C15A67D3735");
        private static readonly Guid ValidateType = new Guid("D1A31DB6-D223-48B7-B646-2FE943896395");
        /// <summary>
        /// Product id shared by every description here; run.Product and run.SetRegistry use the
        /// registry key built from it.
        /// </summary>
        private const string Id = "0c4d7e1a-5b8f-4a2e-9d3c-6f1e2a7b8c9d";
        /// <summary>
        /// A one-entry target list; the record writes its count, 1, before it.
        /// </summary>
        private static readonly string[] Targets = { "MetaServer,3" };
        /// <summary>
        /// Expected as the last entry of every record.
        /// </summary>
        private static readonly string End = Guid.Empty.ToString();

        [Fact]
        public void AdminInstallsTheClientActionsPostInstallersShortcutAndRecord()
        {
            using (Run run = new Run())
            {
                // Arguments follow the admin description's field order, which the record at the
                // end of the test repeats.
                run.Describe(true, AdminType, 1000, "MA", "MetaServer Admin", Id, "DorreNia.Admin", "Applications", "Admin.exe", "3.2.0.0", Targets, "XX");
                Run.Write(run.Payload("0", "MA", "Admin.exe"), "admin");
                // Common.txt is in both MA and the shared MC folder with different text, so the
                // later check that it reads "admin" shows the module's copy wins.
                Run.Write(run.Payload("0", "MA", "Common.txt"), "admin");
                Run.Write(run.Payload("MC", "Common.txt"), "client");
                Run.Write(run.Payload("MC", "Client.dll"), "client");
                string actions = Run.Common(@"DorreNia\Programs\Admin\Data\Actions");
                // The install copies the faked post-installers from the payload's AC folder into
                // actions and starts them from there.
                PostInstallers(run, run.Payload("0", "AC"));
                // These are the post-installer paths as the started script reports them in
                // Started.txt through $0.
                string setup = Run.Mapped(Path.Combine(actions, @"Kofax VRS\PostInstall\VRSSDKRT.exe"));
                string patch = Run.Mapped(Path.Combine(actions, @"Kofax VRS\PostInstall\VrsSdkPatch.exe"));
                // Stale files in actions and in the program folder; the exact folder listings
                // afterwards show both are removed.
                Run.Write(Path.Combine(actions, "Old.action"), "old");
                string program = @"DorreNia\Programs\Admin";
                Run.Write(run.At(program, "Old.dll"), "old");

                // On a nonzero exit code, the message shows the installer's output and error.
                Assert.True(0 == run.Install(), run.Output + run.Error);

                string exe = Path.Combine(program, "Admin.exe");
                Assert.Equal(new[] { "Admin.exe", "Client.dll", "Common.txt" }, Names(run.At(program)));
                Assert.Equal("admin", File.ReadAllText(run.At(program, "Common.txt")));
                // Path.GetFileName treats only '/' as a separator on this Unix host, so these
                // backslashed names are single files in actions and Names returns them whole.
                Assert.Equal(new[] { @"Kofax VRS\PostInstall\VRSSDKRT.exe", @"Kofax VRS\PostInstall\VrsSdkPatch.exe" }, Names(actions));
                // Each post-installer is started once, setup before patch, with the program folder
                // in its arguments.
                Assert.Equal(new[]
                {
                    setup + @" -s -a DIR=DorreNia\Programs\Admin APP=Admin",
                    patch + @" /d DorreNia\Programs\Admin"
                }, File.ReadAllLines(run.At("Started.txt")));
                // Fields are target, working folder, arguments, icon location, icon index and
                // elevation. Here there are no arguments and no icon location, the index is 0, and
                // the shortcut is not elevated.
                string[] shortcut = { exe, program, "", "", "0", "False" };
                // The same shortcut is expected in both the nested folder and the top folder.
                Assert.Equal(shortcut, Link(run.At("DorreNia", "MetaServer Admin.lnk")));
                Assert.Equal(shortcut, Link(run.At("MetaServer Admin.lnk")));
                // The product values under Id include the executable path, which is joined from
                // program and Admin.exe.
                Assert.Equal(new[] { "Applications", "DorreNia.Admin", "MetaServer Admin", exe, "3.2.0.0", "MetaServer,3" }, run.Product(Id));
                // The record repeats the description with 2000 in place of 1000 and the target
                // list preceded by its count.
                Assert.Equal(new[] { "0", AdminType.ToString(), "2000", "MA", "MetaServer Admin", Id, "DorreNia.Admin", "Applications", "Admin.exe", "3.2.0.0", "1", "MetaServer,3", "XX", End }, run.Record());
            }
        }

        [Fact]
        public void SearchablePdfInstallsTheApplicationRequiredFilesScriptsAndLanguages()
        {
            using (Run run = new Run())
            {
                // Id and targets come first, then the application fields, then SC with the scripts
                // to install and LG with the languages.
                run.Describe(true, PdfType, 1000, Id, Targets, "SP", "Searchable PDF", "DorreNia.Pdf", "Applications", "Pdf.exe", "5.5", "SC", new[] { "Latin" }, "LG", new[] { "eng" }, "XX");
                // Each payload file's text is its own relative path, so content checks show where
                // a copy came from. Latinx and deu are in the payload but not in the description.
                foreach (string file in new[] { @"SP\Pdf.exe", @"RQ\osd.traineddata", @"SC\Latin.traineddata", @"SC\Latinx.traineddata", @"LG\eng.traineddata", @"LG\deu.traineddata" })
                    Run.Write(run.Payload("0", file.Split('\\')[0], file.Split('\\')[1]), file);
                string program = @"DorreNia\Programs\SearchablePdf";
                // A leftover file that the install must remove from the program folder.
                Run.Write(run.At(program, "Old.dll"), "earlier layout without tessdata\\script");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // Names lists files only, so the tessdata folder does not appear here.
                Assert.Equal(new[] { "Pdf.exe" }, Names(run.At(program)));
                // osd from RQ is installed beside the selected language eng, and deu is left out.
                Assert.Equal(new[] { "eng.traineddata", "osd.traineddata" }, Names(run.At(program + @"\tessdata")));
                Assert.Equal(new[] { "Latin.traineddata" }, Names(run.At(program + @"\tessdata\script")));
                // The text shows the copy came from SC.
                Assert.Equal(@"SC\Latin.traineddata", File.ReadAllText(run.At(program + @"\tessdata\script", "Latin.traineddata")));
                Assert.Equal(new[] { "Applications", "DorreNia.Pdf", "Searchable PDF", Path.Combine(program, "Pdf.exe"), "5.5", "MetaServer,3" }, run.Product(Id));
                // Each list in the record is written as its count followed by its names, e.g. SC,
                // 1, Latin.
                Assert.Equal(new[] { "0", PdfType.ToString(), "2000", Id, "1", "MetaServer,3", "SP", "Searchable PDF", "DorreNia.Pdf", "Applications", "Pdf.exe", "5.5", "SC", "1", "Latin", "LG", "1", "eng", "XX", End }, run.Record());
            }
        }

        [Fact]
        public void SearchablePdfTakesTheLanguageSelectionAfterAllTheScripts()
        {
            // Saved because the current directory is process-wide and later tests need it back.
            string current = Environment.CurrentDirectory;
            using (Run run = new Run())
                try
                {
                    // In-process, as only the Contents dialog leaves a script out.
                    Environment.CurrentDirectory = run.Folder;
                    foreach (string file in new[] { @"SP\Pdf.exe", @"RQ\osd.traineddata", @"SC\Latin.traineddata", @"LG\eng.traineddata" })
                        Run.Write(run.Payload("0", file.Split('\\')[0], file.Split('\\')[1]), file);
                    // The module object is built directly from the same field values a description
                    // carries, without going through the installer's description reader.
                    Installer.Modules.IModule pdf = new Installer.Modules.WinMetaServerSearchablePdf(1000, true, "Searchable PDF", Id, "DorreNia.Pdf", "Applications", "Pdf.exe", Targets, new[] { "Latin" }, new[] { "eng" }, "5.5");
                    string[] warnings;
                    Tuple<string, string>[] postInstallers;
                    // Whatever the module serializes goes into a memory stream that is thrown
                    // away; only the files on disk are checked.
                    using (Installer.Common.TextSerializer writer = new Installer.Common.TextSerializer(new MemoryStream()))
                        pdf.Install(true, run.Payload("0"), "", "", "", "", writer, new[] { true, false, true }, false, out warnings, out postInstallers);

                    Assert.Equal(new[] { "eng.traineddata", "osd.traineddata" }, Names(run.At(@"DorreNia\Programs\SearchablePdf\tessdata")));
                    // Names would throw on a missing folder, so this also shows the script folder
                    // is created even when it stays empty.
                    Assert.Empty(Names(run.At(@"DorreNia\Programs\SearchablePdf\tessdata\script")));
                }
                finally
                {
                    // Restored even when an assertion fails.
                    Environment.CurrentDirectory = current;
                }
        }

        /// <summary>
        /// A package of scripts and languages alone adds them to the installed application, and
        /// is refused where the application is not installed.
        /// </summary>
        [Fact]
        public void SearchablePdfAddsScriptsAndLanguagesToTheInstalledApplication()
        {
            using (Run run = new Run())
            {
                // There is no SP entry, so this package carries only scripts and languages.
                run.Describe(true, PdfType, 1000, Id, Targets, "SC", new[] { "Latin" }, "LG", new[] { "eng" }, "XX");
                foreach (string file in new[] { @"RQ\osd.traineddata", @"SC\Latin.traineddata", @"LG\eng.traineddata" })
                    Run.Write(run.Payload("0", file.Split('\\')[0], file.Split('\\')[1]), file);

                // With nothing registered under Id, the install exits with 1 and the refusal text
                // appears in run.Error.
                Assert.Equal(1, run.Install());
                Assert.Equal("MetaServer - Searchable PDF is not installed on your system.", run.Error);

                // Removed so that run.Error after the second install shows only that run.
                File.Delete(run.At(@".\Error.txt"));
                string program = @"DorreNia\Programs\SearchablePdf";
                // Registering an install location and a version under Id is enough for the install
                // to be accepted. The files then go into tessdata beside the registered
                // executable.
                run.SetRegistry(@"SOFTWARE\DorreNia\" + Id, "InstallLocation", Path.Combine(program, "Pdf.exe"), "Version", "5.5");
                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal(new[] { "eng.traineddata", "osd.traineddata" }, Names(run.At(program + @"\tessdata")));
                Assert.Equal(new[] { "Latin.traineddata" }, Names(run.At(program + @"\tessdata\script")));
                // The record has no application fields for this package.
                Assert.Equal(new[] { "0", PdfType.ToString(), "2000", Id, "1", "MetaServer,3", "SC", "1", "Latin", "LG", "1", "eng", "XX", End }, run.Record());
            }
        }

        [Fact]
        public void ServerInstallsApplicationDataShortcutsAndStartsTheService()
        {
            using (Run run = new Run())
            {
                // flow is the workflow's id, which names its masters folder; job is the task's id
                // and logo is the resource's GUID.
                Guid flow = Guid.NewGuid(), job = Guid.NewGuid(), logo = Guid.NewGuid();
                // Parts are MS for the application, WF for workflows, DB with its file Meta.db, TK
                // for tasks and AR for resources.
                run.Describe(true, ServerType, 1000, Id, Targets, "MS", "MetaServer", "DorreNia.MetaServer", "Applications", "MetaServer.exe", "3.2.0.0",
                    "WF", "3.2.0.0", new[] { "Flow" }, "DB", 1, 0, "Meta.db", false, true, "TK", "3.2.0.0", new[] { "Job" }, "AR", new[] { "Logo" }, "XX");
                PostInstallers(run, run.Payload("0", "AC"));
                // The service executable is the recording script, so starting the service also
                // writes a line to Started.txt.
                Run.Copy(run.At("Record"), run.Payload("0", "MS", "MetaServer.exe"));
                string program = @"DorreNia\Programs\MetaServer";
                string actions = Run.Common(@"DorreNia\Programs\MetaServer\Data\Actions");
                string service = Run.Mapped(run.At(program, "MetaServer.exe"));
                string setup = Run.Mapped(Path.Combine(actions, @"Kofax VRS\PostInstall\VRSSDKRT.exe"));
                string patch = Run.Mapped(Path.Combine(actions, @"Kofax VRS\PostInstall\VrsSdkPatch.exe"));
                Run.Write(run.Payload("MC", "Client.dll"), "client");
                // Payload item 0 is the workflow file, 0M holds its masters, D0 is the database,
                // T0 is the task and R0 is the resource.
                Item(run.Payload("0", "0"), flow, logo);
                Run.Write(run.Payload("0", "0M", "Master.tif"), "master");
                Run.Write(run.Payload("0", "D0"), "database");
                Item(run.Payload("0", "T0"), job, logo);
                // A resource file holding version 1, the name Logo and the GUID logo.
                Run.Values(Run.Write(run.Payload("0", "R0"), ""), 1, "Logo", logo);
                // Compiles the repository's shell32 stub with gcc into libshell32.so in the
                // payload.
                Run.Command("gcc", "-shared -fPIC -o \"" + run.Payload("libshell32.so") + "\" " + Path.Combine(Run.Repository, "stubs", "shell32", "shell32.c"));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal(new[] { "Client.dll", "MetaServer.exe" }, Names(run.At(program)));
                // Workflow and task files are copied unchanged, named from the description with
                // the .ZALSANOR extensions.
                Assert.Equal(File.ReadAllText(run.Payload("0", "0")), File.ReadAllText(Data("Workflows", "Flow.ZALSANORWorkflow")));
                // Masters go under a folder named after the id stored in the workflow file.
                Assert.Equal("master", File.ReadAllText(Data("Masters", flow.ToString(), "Master.tif")));
                Assert.Equal("database", File.ReadAllText(Data("DB", "Meta.db")));
                Assert.Equal(File.ReadAllText(run.Payload("0", "T0")), File.ReadAllText(Data("Tasks", "Job.ZALSANORTask")));
                Assert.Equal(File.ReadAllText(run.Payload("0", "R0")), File.ReadAllText(Data("Resources", "Logo.ZALSANORResource")));
                // The service is started with /i before the two post-installers.
                Assert.Equal(new[]
                {
                    service + " /i",
                    setup + @" -s -a DIR=DorreNia\Programs\MetaServer APP=MetaServer",
                    patch + @" /d DorreNia\Programs\MetaServer"
                }, File.ReadAllLines(run.At("Started.txt")));
                string status = Path.Combine(program, "MS_Status.exe");
                // Both shortcut folders get the same four shortcuts.
                foreach (string folder in new[] { run.At("DorreNia", "MetaServer"), run.At("MetaServer") })
                {
                    // All four shortcuts target MS_Status.exe and run elevated. Start, stop and
                    // info pass /i, /u and /s and use icon indexes 0, 2 and 3 of that file.
                    Assert.Equal(new[] { status, program, "/i", status, "0", "True" }, Link(Path.Combine(folder, "Start or restart.lnk")));
                    Assert.Equal(new[] { status, program, "/u", status, "2", "True" }, Link(Path.Combine(folder, "Stop.lnk")));
                    Assert.Equal(new[] { status, program, "/s", status, "3", "True" }, Link(Path.Combine(folder, "Info.lnk")));
                    Assert.Equal(new[] { status, program, "", "", "0", "True" }, Link(Path.Combine(folder, "Manage.lnk")));
                }
                Assert.Equal(new[] { "Applications", "DorreNia.MetaServer", "MetaServer", Path.Combine(program, "MetaServer.exe"), "3.2.0.0", "MetaServer,3" }, run.Product(Id));
                // DB and AR leave no entries in the record; only WF and TK are listed with their
                // names.
                Assert.Equal(new[] { "0", ServerType.ToString(), "2000", Id, "1", "MetaServer,3", "MS", "MetaServer", "DorreNia.MetaServer", "Applications", "MetaServer.exe", "3.2.0.0", "WF", "1", "Flow", "TK", "1", "Job", "XX", End }, run.Record());
            }
        }

        [Fact]
        public void ValidateInstallsTheClientAndReplacesTheValidationShortcut()
        {
            using (Run run = new Run())
            {
                // Same field order as the admin description.
                run.Describe(true, ValidateType, 1000, "MV", "MetaServer Operator", Id, "DorreNia.Validate", "Applications", "Validate.exe", "3.2.0.0", Targets, "XX");
                Run.Write(run.Payload("0", "MV", "Validate.exe"), "validate");
                Run.Write(run.Payload("MC", "Client.dll"), "client");
                // Shortcuts under the former name, which the install must delete.
                Run.Write(run.At("DorreNia", "Validation.lnk"), "old");
                Run.Write(run.At("Validation.lnk"), "old");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                string program = @"DorreNia\Programs\Validation";
                string exe = Path.Combine(program, "Validate.exe");
                Assert.Equal(new[] { "Client.dll", "Validate.exe" }, Names(run.At(program)));
                Assert.False(File.Exists(run.At("DorreNia", "Validation.lnk")) || File.Exists(run.At("Validation.lnk")));
                // Unlike the admin shortcut, this one sets the icon location to the executable,
                // with index 1.
                string[] shortcut = { exe, program, "", exe, "1", "False" };
                Assert.Equal(shortcut, Link(run.At("DorreNia", "MetaServer Operator.lnk")));
                Assert.Equal(shortcut, Link(run.At("MetaServer Operator.lnk")));
                Assert.Equal(new[] { "Applications", "DorreNia.Validate", "MetaServer Operator", exe, "3.2.0.0", "MetaServer,3" }, run.Product(Id));
                Assert.Equal(new[] { "0", ValidateType.ToString(), "2000", "MV", "MetaServer Operator", Id, "DorreNia.Validate", "Applications", "Validate.exe", "3.2.0.0", "1", "MetaServer,3", "XX", End }, run.Record());
            }
        }

        /// <summary>
        /// Installed workflow and task ids are kept, a clash with another installed one gets a new
        /// id, and an installed resource's GUID replaces the package's in what was installed.
        /// </summary>
        [Fact]
        public void ServerKeepsInstalledIdsAndResourceGuids()
        {
            using (Run run = new Run())
            {
                // kept and keptTask are ids of installed items. clash and clashTask are ids the
                // package reuses from other installed items. logo is the package's resource GUID
                // and installedLogo is the installed one.
                Guid kept = Guid.NewGuid(), clash = Guid.NewGuid(), keptTask = Guid.NewGuid(), clashTask = Guid.NewGuid(), logo = Guid.NewGuid(), installedLogo = Guid.NewGuid();
                run.SetRegistry(@"SOFTWARE\DorreNia\" + Id, "InstallLocation", run.At("MetaServer.exe"));
                run.Describe(true, ServerType, 1000, Id, Targets, "WF", "3.2.0.0", new[] { "Kept", "Clash" }, "TK", "3.2.0.0", new[] { "Kept", "Clash" }, "AR", new[] { "Logo" }, "XX");
                // The package's Kept workflow gets a random id, so the file can only end up
                // holding kept if the installed id is retained.
                Item(run.Payload("0", "0"), Guid.NewGuid(), logo);
                // The package's Clash workflow uses the id of the installed Other workflow.
                Item(run.Payload("0", "1"), clash, logo);
                Item(run.Payload("0", "T0"), Guid.NewGuid(), logo);
                Item(run.Payload("0", "T1"), clashTask, logo);
                // Empty masters folders for both workflows, so the masters folder for a new id can
                // be checked.
                Directory.CreateDirectory(run.Payload("0", "0M"));
                Directory.CreateDirectory(run.Payload("0", "1M"));
                Run.Values(Run.Write(run.Payload("0", "R0"), ""), 1, "Logo", logo);
                // Installed files: Kept under the same name as a package item, and Other holding
                // the id that the package's Clash reuses.
                Item(Data("Workflows", "Kept.ZALSANORWorkflow"), kept, logo);
                Item(Data("Workflows", "Other.ZALSANORWorkflow"), clash, logo);
                Item(Data("Tasks", "Kept.ZALSANORTask"), keptTask, logo);
                Item(Data("Tasks", "Other.ZALSANORTask"), clashTask, logo);
                Run.Values(Run.Write(Data("Resources", "Logo.ZALSANORResource"), ""), 1, "Logo", installedLogo);

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // Each line is a length and then the text: 1,1 is version 1, 36 is a GUID string's
                // length and 4,True is the flag. The installed id is kept and installedLogo
                // replaces logo.
                Assert.Equal(new[] { "1,1", "36," + kept, "36," + installedLogo, "4,True" }, File.ReadAllLines(Data("Workflows", "Kept.ZALSANORWorkflow")));
                Assert.Equal(new[] { "1,1", "36," + keptTask, "36," + installedLogo, "4,True" }, File.ReadAllLines(Data("Tasks", "Kept.ZALSANORTask")));
                string[] workflow = File.ReadAllLines(Data("Workflows", "Clash.ZALSANORWorkflow"));
                string[] task = File.ReadAllLines(Data("Tasks", "Clash.ZALSANORTask"));
                // The clashing items received a fresh id.
                Assert.NotEqual("36," + clash, workflow[1]);
                Assert.NotEqual("36," + clashTask, task[1]);
                Assert.Equal(new[] { "36," + installedLogo, "36," + installedLogo }, new[] { workflow[2], task[2] });
                // Substring(3) drops "36," to get the new id; a masters folder exists under it.
                Assert.True(Directory.Exists(Data("Masters", workflow[1].Substring(3))));
                // The installed item keeps its id.
                Assert.Equal("36," + clash, File.ReadAllLines(Data("Workflows", "Other.ZALSANORWorkflow"))[1]);
                // The installed resource keeps its GUID.
                Assert.Equal("36," + installedLogo, File.ReadAllLines(Data("Resources", "Logo.ZALSANORResource"))[2]);
            }
        }

        /// <summary>
        /// Searchable PDF 5.5 or later refuses an installed MetaServer 3.1, and accepts a 3.2.
        /// </summary>
        [Fact]
        public void SearchablePdfNeedsMetaServerNewerThan31()
        {
            using (Run run = new Run())
            {
                run.Describe(true, PdfType, 1000, Id, Targets, "SP", "Searchable PDF", "DorreNia.Pdf", "Applications", "Pdf.exe", "5.5", "XX");
                Run.Write(run.Payload("0", "SP", "Pdf.exe"), "pdf");
                Directory.CreateDirectory(run.Payload("0", "RQ"));
                run.SetRegistry(@"SOFTWARE\DorreNia\5edc4fab-79b3-4c13-8323-66275af10535", "Version", "3.1.20.0");

                // The install is refused with exit code 1 and nothing is copied.
                Assert.Equal(1, run.Install());
                Assert.Equal("Your version of MetaServer (3.1.20.0) requires version 3.0 of the Searchable PDF module.", run.Error);
                Assert.False(File.Exists(run.At(@"DorreNia\Programs\SearchablePdf", "Pdf.exe")));

                File.Delete(run.At(@".\Error.txt"));
                run.SetRegistry(@"SOFTWARE\DorreNia\5edc4fab-79b3-4c13-8323-66275af10535", "Version", "3.2.0.0");
                Assert.True(0 == run.Install(), run.Output + run.Error);
                Assert.True(File.Exists(run.At(@"DorreNia\Programs\SearchablePdf", "Pdf.exe")));
            }
        }

        /// <summary>
        /// A workflow or task file: version, id, the GUID of a resource it uses, enabled flag.
        /// </summary>
        private static void Item(string fileName, Guid id, Guid resource)
        {
            Run.Values(Run.Write(fileName, ""), 1, id, resource, true);
        }

        private static string[] Names(string folder)
        {
            // Lists files only, ordered ordinally so the result is independent of culture and file
            // system order. A missing folder throws.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        private static string Data(params string[] parts)
        {
            // Puts the server data folder in front of the parts and passes the whole path to
            // Run.Common.
            return Run.Common(new[] { @"DorreNia\Programs\MetaServer\Data" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// An executable script at run.At("Record") that appends its path and arguments to
        /// Started.txt in the working folder, copied as the two VRS post-installers into actions.
        /// </summary>
        private static void PostInstallers(Run run, string actions)
        {
            // $0 is the path the script was started by and $* its arguments. Started.txt is
            // relative, so it lands in the started process's working folder.
            Run.Write(run.At("Record"), "#!/bin/sh\nprintf '%s\\n' \"$0 $*\" >>Started.txt\n");
            // Without the executable bit, the copies could not be started.
            Run.Command("chmod", "+x \"" + run.At("Record") + "\"");
            // The backslashed name is a single file name on Unix, matching how Names lists
            // actions.
            Run.Copy(run.At("Record"), Path.Combine(actions, @"Kofax VRS\PostInstall\VRSSDKRT.exe"));
            Run.Copy(run.At("Record"), Path.Combine(actions, @"Kofax VRS\PostInstall\VrsSdkPatch.exe"));
        }

        /// <summary>
        /// A .lnk's target (LocalBasePath), working folder, arguments, icon location, icon index
        /// and whether it runs as administrator (LinkFlags 0x2000).
        /// </summary>
        private static string[] Link(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            // In the shell link format, LinkFlags is the Int32 at 0x14 of the 0x4C-byte header.
            int flags = BitConverter.ToInt32(bytes, 0x14);
            // The local base path is read as a zero-terminated string at the fixed offset 0x79.
            // That offset holds when LinkInfo directly follows the header, with no target ID list,
            // a 0x1C-byte LinkInfo header and a 0x11-byte volume ID.
            List<string> values = new List<string> { Encoding.UTF8.GetString(bytes, 0x79, Array.IndexOf(bytes, (byte)0, 0x79) - 0x79) };
            // LinkInfo starts with its own size as an Int32, so at skips to the string data that
            // follows it.
            int at = 0x4C + BitConverter.ToInt32(bytes, 0x4C);
            // Flags 0x10, 0x20 and 0x40 mark working folder, arguments and icon location, which is
            // also their storage order. An absent string gives "".
            for (int flag = 0x10; flag <= 0x40; flag <<= 1)
                if (0 == (flags & flag))
                    values.Add("");
                else
                {
                    // Each string is a UInt16 count of UTF-16 characters followed by those
                    // characters; e.g. a count of 5 reads 10 bytes and moves at by 12.
                    int length = BitConverter.ToUInt16(bytes, at);
                    values.Add(Encoding.Unicode.GetString(bytes, at + 2, 2 * length));
                    at += 2 + 2 * length;
                }
            // Icon index is the header's Int32 at 0x38.
            values.Add(BitConverter.ToInt32(bytes, 0x38).ToString());
            // 0x2000 is the run-as-user flag, returned as True or False.
            values.Add((0 != (flags & 0x2000)).ToString());
            return values.ToArray();
        }
    }
}
