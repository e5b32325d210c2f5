/*
 * Runs the installer end to end for the sample package, for an installer built with its
 * description embedded as a native resource, for description formats 0 and 1, and for descriptions
 * it must refuse. Each test fills a Run folder's payload, runs an install, then checks installed
 * files, the record and the Error.txt text exposed as run.Error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Installer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Module type id used in the embedded-resource test and in the format 1 description.
        /// </summary>
        private static readonly Guid InstFilesId = new Guid("fb228db0-2689-45d9-a13c-1e214253f4db");

        [Fact]
        public void SilentInstallFromDiskInstallsTheSamplePackage()
        {
            using (Run run = new Run("Sample"))
            {
                // Copies the stubs/sample tree into the payload, keeping relative paths; the
                // Substring drops the root and its separator.
                foreach (string file in Directory.GetFiles(Path.Combine(Run.Repository, "stubs", "sample"), "*", SearchOption.AllDirectories))
                    Run.Copy(file, run.Payload(file.Substring(Path.Combine(Run.Repository, "stubs", "sample").Length + 1)));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                // The sample installs ReadMe.txt into a folder on the desktop and the letters
                // under the home folder.
                Assert.True(File.Exists(Path.Combine(run.Home, "Desktop", "DorreNia Sample", "ReadMe.txt")));
                Assert.True(File.Exists(Path.Combine(run.Home, "DorreNia Sample", "Samples", "Letters", "Letter.txt")));
                // Two module entries, each followed by 2000, then the closing entry.
                Assert.Equal(new[] { "0", "fb228db0-2689-45d9-a13c-1e214253f4db", "2000", "5b94850f-5f76-4a8b-aef0-8da37de3a2e7", "2000", "00000000-0000-0000-0000-000000000000" }, run.Record());
                // Null means no error text was written.
                Assert.Null(run.Error);
            }
        }

        [Fact]
        public void CustomInstallerInstallsFromItsNativeResources()
        {
            using (Run run = new Run())
            {
                // Started before any payload exists, the installer exits with 1 and still writes
                // no error.
                Assert.Equal(1, run.Start().Wait());
                Assert.Null(run.Error);

                // The description is written only to capture its bytes for the resource.
                run.Describe(true, InstFilesId, 1000, 1, 0, "ReadMe.txt", new[] { "{FPDt}" }, new string[0], 0, false);
                byte[] description = File.ReadAllBytes(run.Payload("Modules.Settings"));
                // Deleted, so the built installer can only get its description from the resource.
                File.Delete(run.Payload("Modules.Settings"));
                Run.Write(run.Payload("0", "0"), "Read me");
                // A Win32 .res file: an empty entry, then RT_RCDATA 100 and 101, each DWORD-aligned.
                using (BinaryWriter writer = new BinaryWriter(File.Create(run.At("Installer.res"))))
                    foreach (Tuple<int, int, byte[]> resource in new[] { Tuple.Create(0, 0, new byte[0]), Tuple.Create(10, 100, new byte[] { 1 }), Tuple.Create(10, 101, description) })
                    {
                        // Each entry holds the data size, header size 32, type and name, 16 zero
                        // bytes, then the data. The zero bytes cover data version, memory flags,
                        // language, version and characteristics.
                        writer.Write(resource.Item3.Length);
                        writer.Write(32);
                        // Ordinal form puts 0xFFFF in the low word and the number in the high
                        // word; e.g. type 10 gives 0x000AFFFF.
                        writer.Write(0xFFFF | resource.Item1 << 16);
                        writer.Write(0xFFFF | resource.Item2 << 16);
                        writer.Write(new byte[16]);
                        writer.Write(resource.Item3);
                        // Pads the data to a multiple of 4; e.g. length 1 adds 3 bytes and length
                        // 8 adds (4 - 0) % 4 = 0.
                        writer.Write(new byte[(4 - resource.Item3.Length % 4) % 4]);
                    }
                // MSBuild turns the backslashes of the package folder into slashes: build beside it.
                ProcessStartInfo build = new ProcessStartInfo("dotnet", string.Format("build \"{0}\" --no-restore --disable-build-servers -nologo -v q -clp:ErrorsOnly -p:Win32Resource=\"{1}\" -p:IntermediateOutputPath=\"{2}/\" -o \"{3}\"",
                    Path.Combine(Run.Repository, "src", "Installer.csproj"), run.At("Installer.res"), run.At("obj"), run.At("bin"))) { UseShellExecute = false };
                // The build must exit with 0 for the test to go on.
                Assert.Equal(0, Process.Start(build).Wait());
                Run.Copy(run.At("bin", "Installer.exe"), run.Payload("Installer.exe"));

                // Installs with the /s argument.
                Assert.True(0 == run.Install("/s"), run.Output + run.Error);

                Assert.Equal("Read me", File.ReadAllText(Path.Combine(run.Home, "Desktop", "ReadMe.txt")));
                // The record lists just the one module from the embedded description.
                Assert.Equal(new[] { "0", InstFilesId.ToString(), "2000", Guid.Empty.ToString() }, run.Record());
            }
        }

        [Fact]
        public void DescriptionFormatsZeroAndOneInstall()
        {
            using (Run run = new Run())
            {
                // Format 0 has no demo flag, so only items that are always selected install.
                Run.Values(run.Payload("Modules.Settings"), 0, "DorreNia", run.Name, "Welcome", "Extra", "Help",
                    new Guid("a9f5c18c-8e60-4a6b-8fab-e1e35d1d853e"), 1000, "MM", "Mail Matcher", "MailId", "MailMatcher", "Windows", "MailMatcher.exe", "1.0", new[] { "Mail" }, "XX", Guid.Empty);
                Run.Write(run.Payload("0", "MM", "MailMatcher.exe"), "Mail");
                Assert.True(0 == run.Install(), run.Output + run.Error);
                // The executable lands in a MailMatcher folder under Programs.
                Assert.Equal("Mail", File.ReadAllText(run.At(@"DorreNia\Programs", "MailMatcher", "MailMatcher.exe")));
                // The description's version is written under the module's id MailId.
                Assert.Equal("1.0", run.RegistryValue(@"SOFTWARE\DorreNia\MailId", "Version"));
            }

            using (Run run = new Run())
            {
                // Format 1 adds the demo flag, which selects the files.
                Run.Values(run.Payload("Modules.Settings"), 1, "DorreNia", run.Name, "Welcome", "Extra", "Help", true,
                    InstFilesId, 1000, 1, 0, "ReadMe.txt", new[] { "{FPDt}" }, new string[0], 0, false, Guid.Empty);
                Run.Write(run.Payload("0", "0"), "Read me");
                Assert.True(0 == run.Install(), run.Output + run.Error);
                Assert.Equal("Read me", File.ReadAllText(Path.Combine(run.Home, "Desktop", "ReadMe.txt")));
            }
        }

        [Fact]
        public void UnknownFormatOrModuleIsReportedInErrorTxt()
        {
            Guid unknown = Guid.NewGuid();
            // Each case pairs a description's values with the exact error text expected.
            foreach (Tuple<object[], string> description in new[]
            {
                Tuple.Create(new object[] { 3, "DorreNia", "Test", "1.0", "Welcome", "Extra", "Help", true, Guid.Empty }, "Deserialization: Unexpected version."),
                Tuple.Create(new object[] { 2, "DorreNia", "Test", "1.0", "Welcome", "Extra", "Help", true, unknown, Guid.Empty }, "Unable to deserialize module with Id: " + unknown),
            })
                using (Run run = new Run())
                {
                    Run.Values(run.Payload("Modules.Settings"), description.Item1);
                    Assert.Equal(1, run.Install());
                    Assert.Equal(description.Item2, run.Error);
                    // A refused description leaves no settings file for the package in the common
                    // folder.
                    Assert.False(File.Exists(Run.Common("DorreNia", "Test.Settings")));
                }
        }
    }
}
