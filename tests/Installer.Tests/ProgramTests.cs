using System.IO;
using Xunit;

namespace Installer.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SilentInstallFromDiskInstallsTheSamplePackage()
        {
            using (Run run = new Run("Sample"))
            {
                foreach (string file in Directory.GetFiles(Path.Combine(Run.Repository, "stubs", "sample"), "*", SearchOption.AllDirectories))
                    Run.Copy(file, run.Payload(file.Substring(Path.Combine(Run.Repository, "stubs", "sample").Length + 1)));

                Assert.True(0 == run.Install(), run.Output + run.Error);

                Assert.True(File.Exists(Path.Combine(run.Home, "Desktop", "DorreNia Sample", "ReadMe.txt")));
                Assert.True(File.Exists(Path.Combine(run.Home, "DorreNia Sample", "Samples", "Letters", "Letter.txt")));
                Assert.Equal(new[] { "0", "fb228db0-2689-45d9-a13c-1e214253f4db", "2000", "5b94850f-5f76-4a8b-aef0-8da37de3a2e7", "2000", "00000000-0000-0000-0000-000000000000" }, run.Record());
                Assert.Null(run.Error);
            }
        }
    }
}
