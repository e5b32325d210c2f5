/*
 * Installs one module of each kind through a Run and checks the files, shortcuts, registry values
 * and settings record that the install leaves. The static helpers build the flat value lists
 * handed to run.Describe, one list per module beginning with its TypeId and 1000. They also build
 * the expected record, which Record frames with a leading "0" and a trailing Guid.Empty, just as
 * MainForm.Install writes it. KofaxRuleTests reuses these helpers, ExpressData and the sample XML
 * constants. Each test creates its own Run, prepares the target with run.Express or a registry
 * value, writes payload under folder "0", describes the module and expects an install result of 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.Modules;
using Xunit;

namespace Installer.Tests
{
    public class KofaxModuleTests
    {
        /// <summary>
        /// Its JobsBatchesPath holds a fixed path, which installing must replace with the target's
        /// Batches folder, as the jobs tests assert.
        /// </summary>
        internal const string JobHeader = "<SerializedRoot><JobHeader><Members><JobsBatchesPath>C:\\Batches</JobsBatchesPath></Members></JobHeader></SerializedRoot>";
        /// <summary>
        /// Holds three controller states. KofaxRuleTests expects a 3.1 target to keep only
        /// Brightness and a 3.3 target to keep all three.
        /// </summary>
        internal const string States = "<ScanSettingsControllerStates><DeskewContent /><MergeSides /><Brightness /></ScanSettingsControllerStates>";

        /// <summary>
        /// The folders of an Express that has run once: App.AppProfile (language de-DE), Jobs and
        /// the scanner profiles folder in the common application data folder.
        /// </summary>
        internal static void ExpressData(string ver)
        {
            // The profile's LastUILanguage, de-DE, is what the jobs test expects to replace the
            // Language of an installed job profile.
            Run.Write(Run.Common(@"Kofax\Kofax Express " + ver, "App.AppProfile"), "<SerializedRoot><AppSettings><Members><LastUILanguage>de-DE</LastUILanguage></Members></AppSettings></SerializedRoot>");
            // The Jobs and Scanners\Profiles folders exist before install; the client test then
            // asserts that they stay empty.
            Directory.CreateDirectory(Run.Common(@"Kofax\Kofax Express " + ver + @"\Jobs"));
            Directory.CreateDirectory(Run.Common(@"Kofax\Kofax Express " + ver + @"\Scanners\Profiles"));
        }

        /// <summary>
        /// Builds the describe values for the jobs/batches module. Jobs and batches are
        /// index-aligned: an empty batch names the job itself, and a non-empty one names a batch of
        /// that job. For example, {"Invoices","Invoices"} with {"","Week 1"} is the job Invoices
        /// plus its batch Week 1.
        /// </summary>
        internal static object[] JobsBatches(string ver, string[] jobs, string[] batches)
        {
            return new object[] { new KxpJobsBatches().TypeId, 1000, new[] { "Kofax Express," + ver }, ver, jobs, batches };
        }

        /// <summary>
        /// Profiles are file names under the payload's SP folder, and the targets array holds a
        /// single versioned target.
        /// </summary>
        internal static object[] ScannerProfiles(string ver, params string[] profiles)
        {
            return new object[] { new KxpScannerProfiles().TypeId, 1000, new[] { "Kofax Express," + ver }, ver, profiles };
        }

        internal static object[] Commander(string target, string version)
        {
            // Field order, traced against the Commander test's record: the record repeats these
            // values with 2000 in place of 1000, and writes the one-target array as 1 followed by
            // the target.
            return new object[] { new KxpCommander().TypeId, 1000, "CC", "Commander", "CB.Commander", "Commander", "Express,Application", "cbCommander.exe", version, new[] { target }, "XX" };
        }

        internal static object[] Connectors(params string[] namesAndTargets)
        {
            return new object[] { new KxpConnectors().TypeId, 1000, false, namesAndTargets.Length / 2 }
                .Concat(Enumerable.Range(0, namesAndTargets.Length / 2).SelectMany(i => new object[] { namesAndTargets[2 * i], "CB.X", namesAndTargets[2 * i], namesAndTargets[2 * i] + ".dll", "1.0.0.0", namesAndTargets[2 * i + 1], 0 })).ToArray();
        }

        internal static string ScannerProfile()
        {
            // The ScannerName fi-7160 matches the fi-7160.ScannerCapabilities file that the
            // profiles test expects to be copied alongside.
            return "<SerializedRoot><ScanSettings><Members><ScannerName>fi-7160</ScannerName>" + States + "</Members></ScanSettings></SerializedRoot>";
        }

        internal static string[] Record(Guid typeId, params string[] values)
        {
            // For example, Record(t, "2000", "XX") gives "0", t, "2000", "XX", Guid.Empty, which
            // is compared line for line with run.Record().
            return new[] { "0", typeId.ToString() }.Concat(values).Concat(new[] { Guid.Empty.ToString() }).ToArray();
        }

        internal static string Node(string file, string name)
        {
            // Single makes the test fail when the element is missing or repeated, not only when
            // its value differs.
            return XDocument.Parse(File.ReadAllText(file)).Descendants(name).Single().Value;
        }

        [Fact]
        public void KcConnectorsInstallsRegistersAndRecordsACaptureConnector()
        {
            using (Run run = new Run())
            {
                string bin = run.At("Capture", "bin");
                // A stub registration tool goes into the bin folder that the registry value below
                // gives as the install path. The Registered.txt assertion reads what the stub
                // leaves.
                Run.Copy(Path.Combine(Run.Repository, "stubs", "RegAscSc", "RegAscSc.exe"), Path.Combine(bin, "RegAscSc.exe"));
                run.SetRegistry(@"SOFTWARE\Kofax\Capture", "InstallPath", bin);
                Run.Write(run.Payload("0", "EC", "Sharp", "Sharp.dll"), "dll");
                Run.Write(run.Payload("0", "EC", "Sharp", "Sharp.inf"), "[Sharp]");
                Run.Write(run.Payload("0", "EC", "Sharp", "bin", "SharpHelper.dll"), "helper");
                string[] info = { "0", "", "", "", "", "Kofax Capture,Export" };
                // Carries one keyed array, CB.Id with six entries; the record stores it as CB.Id,
                // 6 and then the six strings.
                run.Describe(false, new KcConnectors().TypeId, 1000, 1, "Sharp Export", "CB.Sharp", "Sharp", "Sharp.dll", "1.2.0.0", "Kofax Capture", 1, "CB.Id", info);
                string folder = Path.Combine(@"DorreNia\Kofax\ExportConnectors", "Sharp");
                // This is the expected install folder for the connector's files. Files from its
                // bin subfolder are expected in the Capture bin folder as well.
                Run.Mapped(run.At(folder));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal("dll", File.ReadAllText(run.At(folder, "Sharp.dll")));
                Assert.True(File.Exists(run.At(folder, "bin", "SharpHelper.dll")));
                Assert.Equal("helper", File.ReadAllText(Path.Combine(bin, "SharpHelper.dll")));
                // The stub's output must hold exactly the installed .inf path followed by one
                // newline, so the registration ran once, on the copied file and not on the
                // payload.
                Assert.Equal(run.At(folder, "Sharp.inf") + "\n", File.ReadAllText(Path.Combine(bin, "Registered.txt")));
                Assert.Equal(new[] { "Kofax Capture,Export", "Sharp", "Sharp Export", Path.Combine(folder, "Sharp.dll"), "1.2.0.0", "Kofax Capture" }, run.Product("CB.Sharp"));
                // Compared with the description, the record has 2000 for 1000, adds EC and the
                // install folder, drops the dll name, version and target, and ends with XX.
                Assert.Equal(Record(new KcConnectors().TypeId, new[] { "2000", "EC", "Sharp Export", "CB.Sharp", "Sharp", folder, "1", "CB.Id", "6" }.Concat(info).Concat(new[] { "XX" }).ToArray()), run.Record());
            }
        }

        [Fact]
        public void KxpAutoBitesInstallsTheApplicationAndItsJobProfiles()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                Run.Write(run.Payload("0", "AB", "AutoBites.exe"), "exe");
                Run.Write(run.Payload("0", "FP", "Rules.xml"), "rules");
                // Job profile payload folders are numbered by their index in profiles: 0 holds
                // Invoices, while 1 and 2 hold the two System Jobs entries.
                Run.Write(run.Payload("0", "0", "Invoices.xml"), "invoices");
                Run.Write(run.Payload("0", "1", "Scan.xml"), "scan");
                Run.Write(run.Payload("0", "2", "Sort.xml"), "sort");
                string[] profiles = { "Invoices", @"System Jobs\Scan", @"System Jobs\Sort" };
                run.Describe(true, new KxpAutoBites().TypeId, 1000, new[] { "Kofax Express,3.3" }, "AB", "AutoBites", "CB.AutoBites", "AutoBites", "Express,Application", "AutoBites.exe", "2.1.0.0", "JP", profiles, "XX");

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // exe is relative: run.At resolves it for the file checks, while the registry
                // value is expected to hold the relative form.
                string exe = Path.Combine(Path.Combine(@"DorreNia\Express\Programs", "AutoBites"), "AutoBites.exe");
                Assert.Equal("exe", File.ReadAllText(run.At(exe)));
                // The FP payload goes to the program's Data\File Processing folder under common
                // application data, not next to the exe.
                Assert.Equal("rules", File.ReadAllText(Run.Common(@"DorreNia\Express\Programs\AutoBites\Data\File Processing", "Rules.xml")));
                Assert.True(File.Exists(run.At("DorreNia", "AutoBites.lnk")));
                Assert.True(File.Exists(Path.Combine(run.Home, "Desktop", "AutoBites.lnk")));
                Assert.Equal(exe, run.RegistryValue(@"SOFTWARE\DorreNia\CB.AutoBites", "InstallLocation"));
                Assert.Equal("2.1.0.0", run.RegistryValue(@"SOFTWARE\DorreNia\CB.AutoBites", "Version"));
                string data = Run.Common(@"DorreNia\Express\Programs\AutoBites\Data");
                Assert.Equal("invoices", File.ReadAllText(Path.Combine(data, "Invoices", "Invoices.xml")));
                // Both System Jobs profiles land in a Source Folder subfolder, while Invoices gets
                // a folder of its own name.
                Assert.Equal("scan", File.ReadAllText(Path.Combine(data, "System Jobs", "Source Folder", "Scan.xml")));
                Assert.Equal("sort", File.ReadAllText(Path.Combine(data, "System Jobs", "Source Folder", "Sort.xml")));
                // The record keeps the target array as the count 1 plus its entry, and the profile
                // list as the count 3 plus the three names.
                Assert.Equal(Record(new KxpAutoBites().TypeId, "2000", "1", "Kofax Express,3.3", "AB", "AutoBites", "CB.AutoBites", "AutoBites", "Express,Application", "AutoBites.exe", "2.1.0.0", "JP", "3", "Invoices", @"System Jobs\Scan", @"System Jobs\Sort", "XX"), run.Record());
            }
        }

        [Fact]
        public void KxpCommanderInstallsTheApplication()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                string exe = Path.Combine(Path.Combine(@"DorreNia\Express\Programs", "Commander"), "cbCommander.exe");
                // A leftover file in the program folder must be gone after install, leaving only
                // the new exe.
                Run.Write(run.At(exe.Replace("cbCommander.exe", "Old.txt")), "old");
                Run.Write(run.Payload("0", "CC", "cbCommander.exe"), "exe");
                run.Describe(false, Commander("Kofax Express,3.3", "1.5.0.0"));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal(new[] { "cbCommander.exe" }, Directory.GetFiles(Path.GetDirectoryName(run.At(exe))).Select(Path.GetFileName));
                Assert.Equal("exe", File.ReadAllText(run.At(exe)));
                Assert.True(File.Exists(run.At("DorreNia", "Commander.lnk")));
                Assert.True(File.Exists(Path.Combine(run.Home, "Desktop", "Commander.lnk")));
                // Product entries, in order: category, two titles, relative exe path, version and
                // target.
                Assert.Equal(new[] { "Express,Application", "Commander", "Commander", exe, "1.5.0.0", "Kofax Express,3.3" }, run.Product("CB.Commander"));
                Assert.Equal(Record(new KxpCommander().TypeId, "2000", "CC", "Commander", "CB.Commander", "Commander", "Express,Application", "cbCommander.exe", "1.5.0.0", "1", "Kofax Express,3.3", "XX"), run.Record());
            }
        }

        [Fact]
        public void KxpConnectorsInstallsTheConnectorItsResourcesAndItsProductFiles()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                string bin = run.At("Express", "bin");
                // A resource for a language absent from the payload (fr) must be removed, and
                // Old.dll, listed under CB.Uninst.Exp.Bin, must be deleted.
                Run.Write(Path.Combine(bin, "fr", "Docs.resources.dll"), "dropped language");
                Run.Write(Path.Combine(bin, "Old.dll"), "uninstalled");
                string source = run.Payload("0", "EC", "Docs");
                Run.Write(Path.Combine(source, "Docs.dll"), "dll");
                // The payload subfolders are asserted to place content differently.
                // CB.Exp.Co.Localized goes into per-language bin folders, CB.Exp.Bin into bin, and
                // CB.Exp.Co.PD under the connector's display name in common data.
                Run.Write(Path.Combine(source, "CB.Exp.Co.Localized", "de", "Docs.resources.dll"), "de");
                Run.Write(Path.Combine(source, "CB.Exp.Bin", "Helper.dll"), "helper");
                Run.Write(Path.Combine(source, "CB.Exp.Co.PD", "Settings.xml"), "settings");
                string[] id = { "0", "", "", "", "", "Kofax Express,Export" };
                // The count 4 is followed by four keyed arrays, each given as its key and then its
                // entries.
                run.Describe(false, new KxpConnectors().TypeId, 1000, true, 1, "Docs Export", "CB.Docs", "Docs", "Docs.dll", "1.0.0.0", "Kofax Express,3.3", 4,
                    "CB.Id", id, "CB.Uninst.Exp.Bin", new[] { "Old.dll" }, "CB.Exp.Bin", new[] { "Helper.dll" }, "CB.Exp.Co.PD", new[] { "Settings.xml" });

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.Equal("dll", File.ReadAllText(Path.Combine(bin, "ExportConnectors", "Docs.dll")));
                Assert.Equal("de", File.ReadAllText(Path.Combine(bin, "de", "Docs.resources.dll")));
                Assert.False(File.Exists(Path.Combine(bin, "fr", "Docs.resources.dll")));
                Assert.False(File.Exists(Path.Combine(bin, "Old.dll")));
                Assert.Equal("helper", File.ReadAllText(Path.Combine(bin, "Helper.dll")));
                Assert.Equal("settings", File.ReadAllText(Run.Common(@"DorreNia\Express\ExportConnectors", "Docs Export", "Settings.xml")));
                Assert.Equal("Express,Export", run.RegistryValue(@"SOFTWARE\DorreNia\CB.Docs", "Category"));
                Assert.Equal(Path.Combine(bin, "ExportConnectors", "Docs.dll"), run.RegistryValue(@"SOFTWARE\DorreNia\CB.Docs", "InstallLocation"));
                // Each keyed array is recorded as key, entry count and entries, and the
                // connector's own Docs.dll appears as count 1 followed by the name.
                Assert.Equal(Record(new KxpConnectors().TypeId, new[] { "2000", "EC", "Docs Export", "CB.Docs", "Docs", "1", "Docs.dll", "4", "CB.Id", "6" }.Concat(id)
                    .Concat(new[] { "CB.Uninst.Exp.Bin", "1", "Old.dll", "CB.Exp.Bin", "1", "Helper.dll", "CB.Exp.Co.PD", "1", "Settings.xml", "XX" }).ToArray()), run.Record());
            }
        }

        [Fact]
        public void KxpJobsBatchesInstallsAPatchedJobAndItsBatch()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                ExpressData("3.3");
                // The job payload sits at Jobs\<job>\D and is expected at the same relative path
                // under the target's Jobs folder.
                Run.Write(run.Payload("0", "Jobs", "Invoices", "D", "Job.JobHeader"), JobHeader);
                Run.Write(run.Payload("0", "Jobs", "Invoices", "D", "Job.JobProfile"), "<SerializedRoot><JobProfile><Members><Language>en-US</Language></Members></JobProfile></SerializedRoot>");
                Run.Write(run.Payload("0", "Batches", "Invoices", "Week 1", "Batch.xml"), "batch");
                // The pair (Invoices, "") is the job and (Invoices, Week 1) is its batch; the
                // record groups them as JN 1 Invoices and BN 1 Invoices 1 Week 1.
                run.Describe(true, JobsBatches("3.3", new[] { "Invoices", "Invoices" }, new[] { "", "Week 1" }));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                string job = Path.Combine(Run.Common(@"Kofax\Kofax Express 3.3\Jobs"), "Invoices", "D");
                string batches = Run.Common(@"Kofax\Kofax Express 3.3\Batches");
                // JobsBatchesPath must be rewritten to the target's Batches folder, and Language
                // to the de-DE taken from App.AppProfile.
                Assert.Equal(batches, Node(Path.Combine(job, "Job.JobHeader"), "JobsBatchesPath"));
                Assert.Equal("de-DE", Node(Path.Combine(job, "Job.JobProfile"), "Language"));
                Assert.Equal("batch", File.ReadAllText(Path.Combine(batches, "Invoices", "Week 1", "Batch.xml")));
                Assert.Equal(Record(new KxpJobsBatches().TypeId, "2000", "JN", "1", "Invoices", "BN", "1", "Invoices", "1", "Week 1", "XX"), run.Record());
            }
        }

        [Fact]
        public void KxpScannerProfilesInstallsAProfileWithItsScannerCapabilities()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                ExpressData("3.3");
                Run.Write(run.Payload("0", "SP", "Fast.ScannerProfile"), ScannerProfile());
                // The capabilities file is not listed in the description, but it must still be
                // copied beside the profile.
                Run.Write(run.Payload("0", "SP", "fi-7160.ScannerCapabilities"), "capabilities");
                run.Describe(true, ScannerProfiles("3.3", "Fast.ScannerProfile"));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                string profiles = Run.Common(@"Kofax\Kofax Express 3.3\Scanners\Profiles");
                // The 3.3 target keeps the profile unchanged, including all three controller
                // states.
                Assert.Equal(ScannerProfile(), File.ReadAllText(Path.Combine(profiles, "Fast.ScannerProfile")));
                Assert.Equal("capabilities", File.ReadAllText(Path.Combine(profiles, "fi-7160.ScannerCapabilities")));
                Assert.Equal(Record(new KxpScannerProfiles().TypeId, "2000", "SP", "1", "Fast.ScannerProfile", "XX"), run.Record());
            }
        }
    }
}
