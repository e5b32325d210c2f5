/*
 * Checks the rules that decide whether and where each module installs. These cover version
 * comparison with an already installed application, matching target versions, client and server
 * variants of the target, and removal of scanner controller states for an older target. Failure
 * expects an install result of 1, returns the error text and deletes the Error.txt that a silent
 * failure leaves. Installed describes modules with true, expects success and returns the settings
 * record. Most tests reuse one Run across several installs, changing the setup in between with
 * run.Express and run.Describe.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.Modules;
using Xunit;

namespace Installer.Tests
{
    public class KofaxRuleTests
    {
        /// <summary>
        /// MainForm sets exit code 1 and writes the message to Error.txt when a silent install
        /// fails; deleting the file restores the folder before the next install in the same Run.
        /// </summary>
        private static string Failure(Run run)
        {
            Assert.Equal(1, run.Install());
            string error = run.Error;
            File.Delete(run.At(@".\Error.txt"));
            return error;
        }

        private static string[] Installed(Run run, params object[] modules)
        {
            run.Describe(true, modules);
            Assert.True(0 == run.Install(), run.Output + run.Error);
            return run.Record();
        }

        [Fact]
        public void AnInstalledNewerApplicationIsKeptAndASameOrNewerPackageReinstalls()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                string exe = run.At(@"DorreNia\Express\Programs", "Commander", "cbCommander.exe");
                Run.Write(run.Payload("0", "CC", "cbCommander.exe"), "packaged");
                foreach (var (version, kept) in new[] { ("0.9.0.0", true), ("1.0.0.0", false), ("1.0.0.1", false) })
                {
                    // Before each round the exe is reset to a copy of the payload's Installer.exe,
                    // which serves as the already installed application.
                    Run.Copy(run.Payload("Installer.exe"), exe);
                    string[] record = Installed(run, KofaxModuleTests.Commander("Kofax Express,3.3", version));
                    Assert.True(kept == ("packaged" != File.ReadAllText(exe)), version);
                    Assert.True(kept != record.Contains("CC"), version);
                }
            }
        }

        [Fact]
        public void AnExpressConnectorFor33NeedsExpress33AndOneForAnotherVersionExpress31Or32OrTheOfflineFallback()
        {
            using (Run run = new Run())
            {
                Run.Write(run.Payload("0", "EC", "A", "A.dll"), "a");
                Run.Write(run.Payload("0", "EC", "B", "B.dll"), "b");
                run.Express("3.2.1.0");
                run.Describe(false, KofaxModuleTests.Connectors("A", "Kofax Express,3.3"));
                Assert.Equal("Express Export Connector: A, no valid target application installed, expecting Kofax Express,3.3", Failure(run));

                run.Express("3.3.0.12");
                run.Describe(false, KofaxModuleTests.Connectors("A", "Kofax Express,3.2"));
                Assert.Equal("Express Export Connector: A, no valid target application installed, expecting Kofax Express,3.2", Failure(run));

                // Once this folder exists under common application data, the connector targeting
                // 3.2 installs on the 3.3 target.
                Directory.CreateDirectory(Run.Common(@"DorreNia\Programs\CreateInstaller\Data\Offline"));
                Assert.True(0 == run.Install(), run.Output + run.Error);
                Assert.True(File.Exists(run.At("Express", "bin", "ExportConnectors", "A.dll")));

                // Even with that folder present, B, which targets only 3.2, fails, while A lists
                // 3.3 among its semicolon-separated targets; the error names B.
                run.Describe(false, KofaxModuleTests.Connectors("A", "Kofax Express,3.2;Kofax Express,3.3", "B", "Kofax Express,3.2"));
                Assert.Equal("Express Export Connector: B, no valid target application installed, expecting Kofax Express,3.2", Failure(run));
            }
        }

        [Fact]
        public void JobsBatchesAndScannerProfilesNeedTheExactExpressVersionAndCaptureConnectorsCapture()
        {
            using (Run run = new Run())
            {
                run.Express("3.2.1.0");
                Run.Write(run.Payload("0", "CC", "cbCommander.exe"), "exe");
                // Commander is module 0 and installs even though it targets 3.1 on 3.2.1.0. The
                // scanner profiles in module 1 then fail, and the Commander files remain.
                run.Describe(false, KofaxModuleTests.Commander("Kofax Express,3.1", "1.0.0.0").Concat(KofaxModuleTests.ScannerProfiles("3.1", "P")).ToArray());
                Assert.Equal("Express Scanner Profiles: no valid target application installed, expecting Kofax Express,3.1", Failure(run));
                Assert.True(File.Exists(run.At(@"DorreNia\Express\Programs", "Commander", "cbCommander.exe")));

                run.Describe(true, KofaxModuleTests.JobsBatches("3.1", new[] { "J" }, new[] { "" }));
                Assert.Equal("Express Jobs/Batches: no valid target application installed, expecting Kofax Express,3.1", Failure(run));

                // No Capture install path was set in this Run, so the capture connector, which has
                // zero keyed arrays, fails.
                run.Describe(false, new KcConnectors().TypeId, 1000, 1, "C", "CB.C", "C", "C.dll", "1.0.0.0", "Kofax Capture", 0);
                Assert.Equal("Kofax Export Connector: C, no valid target application installed, expecting Kofax Capture", Failure(run));
            }
        }

        [Fact]
        public void OnAnExpressClientJobsBatchesAndScannerProfilesInstallNothingAndRecordNothing()
        {
            using (Run run = new Run())
            {
                // With the Client variant, both modules are expected to install no files while
                // still succeeding.
                run.Express("3.3.0.12", "Client");
                KofaxModuleTests.ExpressData("3.3");
                Run.Write(run.Payload("0", "Jobs", "J", "D", "Job.JobHeader"), KofaxModuleTests.JobHeader);
                // The scanner profile payload sits under folder 1 because it belongs to the second
                // module.
                Run.Write(run.Payload("1", "SP", "P"), KofaxModuleTests.ScannerProfile());

                string[] record = Installed(run, KofaxModuleTests.JobsBatches("3.3", new[] { "J" }, new[] { "" }).Concat(KofaxModuleTests.ScannerProfiles("3.3", "P")).ToArray());

                Assert.Empty(Directory.GetFileSystemEntries(Run.Common(@"Kofax\Kofax Express 3.3\Jobs")));
                Assert.Empty(Directory.GetFileSystemEntries(Run.Common(@"Kofax\Kofax Express 3.3\Scanners\Profiles")));
                // Each module still writes its TypeId, 2000 and XX, and Record receives the second
                // TypeId as a plain value: 0, jobsId, 2000, XX, profilesId, 2000, XX, Guid.Empty.
                Assert.Equal(KofaxModuleTests.Record(new KxpJobsBatches().TypeId, "2000", "XX", new KxpScannerProfiles().TypeId.ToString(), "2000", "XX"), record);
            }
        }

        [Fact]
        public void OnAnExpressServerJobsGoToTheDatabaseFolderAndScannerProfilesToBothProfileFolders()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12", "Server");
                KofaxModuleTests.ExpressData("3.3");
                string db = run.At("Express", "db");
                Directory.CreateDirectory(Path.Combine(db, "Jobs"));
                Directory.CreateDirectory(Path.Combine(db, @"Scanners\Profiles"));
                Run.Write(run.Payload("0", "Jobs", "J", "D", "Job.JobHeader"), KofaxModuleTests.JobHeader);
                Run.Write(run.Payload("1", "SP", "P"), KofaxModuleTests.ScannerProfile());

                Installed(run, KofaxModuleTests.JobsBatches("3.3", new[] { "J" }, new[] { "" }).Concat(KofaxModuleTests.ScannerProfiles("3.3", "P")).ToArray());

                // On a server, the job lands under db\Jobs and its JobsBatchesPath points at
                // db\Batches instead of the common data Batches folder.
                Assert.Equal(Path.Combine(db, "Batches"), KofaxModuleTests.Node(Path.Combine(db, "Jobs", "J", "D", "Job.JobHeader"), "JobsBatchesPath"));
                // The profile must be copied to both the database profile folder and the common
                // data profile folder.
                Assert.True(File.Exists(Path.Combine(Path.Combine(db, @"Scanners\Profiles"), "P")));
                Assert.True(File.Exists(Path.Combine(Run.Common(@"Kofax\Kofax Express 3.3\Scanners\Profiles"), "P")));
            }
        }

        [Fact]
        public void Express31LosesTheScannerControllerStatesItLacksAndExpress33KeepsThem()
        {
            string item = "<Item><Members>" + KofaxModuleTests.States + "</Members></Item>";
            // The list has two identical items, so the assertion shows that every item is cleaned,
            // not only the first.
            string jobProfile = "<SerializedRoot><JobScanSettings><Members><JobScanSettings><Members><ScanSettingsList><Items>" + item + item + "</Items></ScanSettingsList></Members></JobScanSettings></Members></JobScanSettings></SerializedRoot>";
            // Each row gives the installed version, the target version and the state names
            // expected to remain, in document order. Each row gets a new Run, so the two versions
            // share no state.
            foreach (var (version, ver, states) in new[] { ("3.1.2.7", "3.1", "Brightness"), ("3.3.0.12", "3.3", "DeskewContent MergeSides Brightness") })
                using (Run run = new Run())
                {
                    run.Express(version);
                    KofaxModuleTests.ExpressData(ver);
                    Run.Write(run.Payload("0", "Jobs", "J", "D", "Job.ScannerProfile"), jobProfile);
                    Run.Write(run.Payload("1", "SP", "P"), KofaxModuleTests.ScannerProfile());

                    Installed(run, KofaxModuleTests.JobsBatches(ver, new[] { "J" }, new[] { "" }).Concat(KofaxModuleTests.ScannerProfiles(ver, "P")).ToArray());

                    // Lists, for each ScanSettingsControllerStates element, its child names joined
                    // by spaces, for example "DeskewContent MergeSides Brightness".
                    Func<string, string[]> statesIn = file => XDocument.Parse(File.ReadAllText(file)).Descendants("ScanSettingsControllerStates").Select(element => string.Join(" ", element.Elements().Select(state => state.Name.LocalName))).ToArray();
                    Assert.Equal(new[] { states, states }, statesIn(Path.Combine(Run.Common(@"Kofax\Kofax Express " + ver + @"\Jobs"), "J", "D", "Job.ScannerProfile")));
                    Assert.Equal(new[] { states }, statesIn(Path.Combine(Run.Common(@"Kofax\Kofax Express " + ver + @"\Scanners\Profiles"), "P")));
                }
        }

        [Fact]
        public void ABatchOfAMissingJobIsSkippedAndTheItemsAfterItInstall()
        {
            using (Run run = new Run())
            {
                run.Express("3.3.0.12");
                KofaxModuleTests.ExpressData("3.3");
                foreach (string job in new[] { "A", "C" })
                    Run.Write(run.Payload("0", "Jobs", job, "D", "Job.JobHeader"), KofaxModuleTests.JobHeader);
                Run.Write(run.Payload("0", "Batches", "B", "1", "Batch.xml"), "batch");

                // B is batch 1 of job B, whose job payload was never written, and job C comes
                // after it.
                string[] record = Installed(run, KofaxModuleTests.JobsBatches("3.3", new[] { "A", "B", "C" }, new[] { "", "1", "" }));

                string jobs = Run.Common(@"Kofax\Kofax Express 3.3\Jobs");
                Assert.Equal(new[] { "A", "C" }, Directory.GetDirectories(jobs).Select(Path.GetFileName).OrderBy(job => job));
                // The skipped batch was the only batch, so no Batches folder is created at all.
                Assert.False(Directory.Exists(Run.Common(@"Kofax\Kofax Express 3.3\Batches")));
                // The record lists only the installed jobs, JN 2 A C, with no BN group.
                Assert.Equal(KofaxModuleTests.Record(new KxpJobsBatches().TypeId, "2000", "JN", "2", "A", "C", "XX"), record);
            }
        }
    }
}
