/*
 * Checks how EvaluateDestination turns path parts into one path for the user "user" on the
 * computer "computer". Option parts and literal parts are joined with Path.Combine, an option
 * without a value or an unknown option yields null, and malformed options throw.
 */
using System;
using System.IO;
using Installer.Evaluate.Destination;
using Xunit;

namespace Installer.Tests
{
    public class EvaluateDestinationTests
    {
        private static string Evaluate(params string[] parts)
        {
            return new EvaluateDestination(parts).Evaluate("user", "computer");
        }

        [Fact]
        public void OptionsAndLiteralPartsJoinAsAPathAndAnOptionWithoutValueGivesNull()
        {
            Assert.Equal(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Kofax\Kofax Express"), "Jobs", "New"), Evaluate("{FPKD}", "Jobs", "New"));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorreNia", "user"), Evaluate("{FPDC}", "{SUN}"));
            Assert.Equal(Path.Combine("Data", "computer"), Evaluate("{TXT,Data}", "{SCN}"));
            Assert.Null(Evaluate("Data", "{FPCD}"));
            Assert.Null(Evaluate("{XYZ}", "Data"));
            // Assert.Throws<Exception> demands exactly System.Exception, so an exception of a
            // derived type would fail these checks.
            Assert.Throws<Exception>(() => Evaluate("{FPDt,Data}"));
            Assert.Throws<Exception>(() => Evaluate("{SUN,x}"));
            Assert.Throws<Exception>(() => Evaluate("{TXT}"));
        }
    }
}
