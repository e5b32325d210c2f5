/*
 * Runs the installer interactively under X and drives it with the xdotool command. WaitFor polls
 * xdotool search until the expected number of visible windows match a title regex. Click moves the
 * pointer into a matched window and clicks it, and Keys sends keystrokes through the main window.
 * Each test starts the process from a Run, waits for windows in the order the program shows them,
 * and then checks the exit code. The finally block kills the installer if it is still running, so
 * a failed step leaves no window to match in the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Drives the program's windows under X with xdotool. Mono names the X window of every control
    /// after its text, so controls are found by name. After a modal dialog closes, Mono without a
    /// window manager gives the main window the keyboard back only on a click, so the main window's
    /// controls are then clicked.
    /// </summary>
    public class WindowTests
    {
        private static readonly Guid InstFilesId = new Guid("fb228db0-2689-45d9-a13c-1e214253f4db");

        [Fact]
        public void InteractiveInstallFromDiskShowsContentsAndInstalls()
        {
            using (Run run = new Run())
            {
                // One module follows: its id, 1000, one file entry named ReadMe.txt with the
                // {FPDt} destination, no second destinations, mode 0 and false; the asserts after
                // the run find the file under HOME/Desktop.
                run.Describe(true, InstFilesId, 1000, 1, 0, "ReadMe.txt", new[] { "{FPDt}" }, new string[0], 0, false);
                Run.Write(run.Payload("0", "0"), "Read me");
                Process process = run.Start("/d", run.Name);
                try
                {
                    // Only one window has the main title at this point; its X window id is kept
                    // for the later Keys calls.
                    string main = WaitFor("^DorreNia  Test  1\\.0$")[0];
                    // alt+a and alt+c are the mnemonics of the accept check box and the Contents
                    // button, so the license is accepted and Contents is opened without clicking.
                    Keys(main, "alt+a", "alt+c");
                    WaitFor("^DorreNia  Test  1\\.0 - Contents$");
                    Keys(main, "Escape");
                    // Count 0 waits until the Contents dialog has closed, and only then is Install
                    // clicked, since the main window gets focus back only on a click.
                    WaitFor("^DorreNia  Test  1\\.0 - Contents$", 0);
                    Click("^&Install$");
                    // When installing ends, a second window with the main title appears; Return,
                    // sent through the main window, confirms it and lets the program exit.
                    WaitFor("^DorreNia  Test  1\\.0$", 2);
                    Keys(main, "Return");
                    Assert.True(0 == process.Wait(), run.Output);
                }
                finally
                {
                    // Kills the installer if an assert or a timeout left it running.
                    End(process);
                }

                Assert.Equal("Read me", File.ReadAllText(Path.Combine(run.Home, "Desktop", "ReadMe.txt")));
                // The record holds 0, the module id, 2000 for the 1000 described, and the closing
                // Guid.Empty.
                Assert.Equal(new[] { "0", InstFilesId.ToString(), "2000", Guid.Empty.ToString() }, run.Record());
            }
        }

        [Fact]
        public void ContentsInMasterModeDeselectsItemsAndDeactivatesWorkflows()
        {
            using (Run run = new Run())
            {
                // A second module, payload folder 1, follows the file module: Values writes its
                // workflow entry to 1/0, and 1/0M holds a master file.
                run.Describe(true, InstFilesId, 1000, 1, 0, "ReadMe.txt", new[] { "{FPDt}" }, new string[0], 0, false,
                    new Guid("80efbaf5-0d50-40a7-9898-9c15a67d3735"), 1000, "MetaServerId", new[] { "Server" }, "WF", "1.0", new[] { "Flow" }, "XX");
                Run.Write(run.Payload("0", "0"), "Read me");
                Run.Write(run.Payload("1", "0M", "Master.txt"), "Master");
                Run.Values(run.Payload("1", "0"), 1, Guid.NewGuid(), "Flow", true);
                // Registers the module's server id with an install location inside the working
                // folder.
                run.SetRegistry(@"SOFTWARE\DorreNia\MetaServerId", "InstallLocation", run.At("MetaServer.exe"));
                Process process = run.Start("/d", run.Name);
                try
                {
                    string main = WaitFor("^DorreNia  Test  1\\.0$")[0];
                    // Shift and ctrl are held while clicking Contents, which opens the dialog in
                    // master mode; Click cannot hold modifiers, so xdotool is called directly.
                    Xdotool("mousemove", "--window", WaitFor("^&Contents\\.\\.\\.$")[0], "5", "5", "keydown", "shift", "keydown", "ctrl", "click", "1", "keyup", "ctrl", "keyup", "shift");
                    WaitFor("^DorreNia  Test  1\\.0 - Contents$");
                    // Configuration files, 1 file, ReadMe.txt (unchecked), then the check box.
                    Keys(main, "Down", "Down", "space", "Tab", "space", "Return");
                    WaitFor("^DorreNia  Test  1\\.0 - Contents$", 0);
                    // The license is accepted by clicking here, because after the Contents dialog
                    // the main window takes no keys until it has been clicked.
                    Click("^I &accept the license agreement$");
                    Click("^&Install$");
                    WaitFor("^DorreNia  Test  1\\.0$", 2);
                    Keys(main, "Return");
                    Assert.True(0 == process.Wait(), run.Output);
                }
                finally
                {
                    End(process);
                }

                Assert.False(File.Exists(Path.Combine(run.Home, "Desktop", "ReadMe.txt")));
                // The fourth line of the workflow file in the common data folder must read
                // "5,False" once the workflow has been deactivated in the dialog.
                Assert.Equal("5,False", File.ReadAllLines(Run.Common(@"DorreNia\Programs\MetaServer\Data", "Workflows", "Flow.ZALSANORWorkflow"))[3]);
            }
        }

        [Fact]
        public void LinkedErrorOfAModuleIsShownWithItsLink()
        {
            using (Run run = new Run())
            {
                run.Describe(true, new Guid("2b9154a0-e631-4e1d-9de3-9ab30e48520d"), 1000, "PdfId", new[] { "Server" }, "SP", "Searchable PDF", "SearchablePdf", "Windows", "Pdf.exe", "5.5", "XX");
                run.SetRegistry(@"SOFTWARE\DorreNia\5edc4fab-79b3-4c13-8323-66275af10535", "Version", "3.1.0.0");
                // Mono runs the link as a program relative to the working folder: a script stands in for it.
                string link = run.At("https:", "www.dorrenia.example", "downloads", "DorreNia_Windows_MetaServer_-_Searchable_PDF_3.0.exe");
                // The script only creates the Opened file, so Until can tell that clicking the
                // download link ran it.
                Run.Write(link, "#!/bin/sh\ntouch \"" + run.At("Opened") + "\"\n");
                // Without the execute bit, the link could not be started as a program.
                Run.Command("chmod", "+x \"" + link + "\"");
                Process process = run.Start("/d", run.Name);
                try
                {
                    WaitFor("^DorreNia  Test  1\\.0$");
                    Click("^I &accept the license agreement$");
                    Click("^&Install$");
                    // The error window's title has no version.
                    WaitFor("^DorreNia  Test$");
                    WaitFor("^Your version of MetaServer \\(3\\.1\\.0\\.0\\) requires version 3\\.0 of the Searchable PDF module\\.$");
                    Click("^Download 3\\.0 installer$");
                    Until(() => File.Exists(run.At("Opened")), "the link");
                    Click("^OK$");
                    WaitFor("^DorreNia  Test$", 0);
                    Click("^Close$");
                    // A refused module makes the program exit with 1, and the module's product
                    // stays unregistered.
                    Assert.True(1 == process.Wait(), run.Output);
                }
                finally
                {
                    End(process);
                }

                Assert.Null(run.RegistryValue(@"SOFTWARE\DorreNia\PdfId", "Version"));
            }
        }

        /// <summary>
        /// Waits until that many visible windows match the name; their ids.
        /// </summary>
        private static string[] WaitFor(string name, int count = 1)
        {
            string[] windows = null;
            // The lambda keeps each search result in windows, so the ids from the search that
            // matched are returned; RemoveEmptyEntries makes empty output count as 0 windows.
            Until(() => count == (windows = Xdotool("search", "--onlyvisible", "--name", name).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)).Length, count + " windows " + name);
            return windows;
        }

        private static void Until(Func<bool> condition, string what)
        {
            // Polls every 100 ms; if 30 seconds pass without the condition, the Assert fails and
            // names what was awaited.
            for (DateTime end = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "Waited for " + what);
        }

        private static void Click(string name)
        {
            // The point 5,5 lies inside the matched control's own X window, so the click lands on
            // that control.
            Xdotool("mousemove", "--window", WaitFor(name)[0], "5", "5", "click", "1");
        }

        /// <summary>
        /// Keys go to the window under the pointer, which Mono passes on to its focused control.
        /// </summary>
        private static void Keys(string window, params string[] keys)
        {
            // Moving the pointer to 1,1 of the window first puts it over that window, and --delay
            // 100 spaces the keys 100 ms apart.
            Xdotool(new[] { "mousemove", "--window", window, "1", "1", "key", "--delay", "100" }.Concat(keys).ToArray());
        }

        private static string Xdotool(params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so regexes and names containing spaces
            // reach xdotool as one argument.
            ProcessStartInfo start = new ProcessStartInfo("xdotool", string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // An xdotool call that hangs for 10 seconds is killed and fails the test.
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                    Assert.Fail("xdotool " + start.Arguments);
                }
                // The search prints one window id per line.
                return process.StandardOutput.ReadToEnd();
            }
        }

        private static void End(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}
