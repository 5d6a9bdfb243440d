using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RoundsBugfixes.Tests
{
    // Each smoke started as the README starts it: the stand-in loading the built plug-in from its
    // plugins folder, with the smoke's flag and a trace path.
    public class SmokeRunTests
    {
        private static (int code, string trace) Run(string flag)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string trace = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "trace.log");
            string game = Path.Combine(root, "stubs", "Game", "bin", "Debug", "net472", "Game.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", $"\"{game}\" {flag} \"--rounds-bugfixes-trace={trace}\"")
                   { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                // With no trace written at the given path, the plug-in wrote the default one.
                return (process.ExitCode, File.ReadAllText(File.Exists(trace) ? trace
                    : Path.Combine(Path.GetDirectoryName(game), "BepInEx", "Bugfixes.trace.log")));
            }
        }

        [Fact]
        public void SandboxFontSmokeCompletes()
        {
            (int code, string trace) = Run("--rounds-bugfixes-sandbox-font-smoke");
            Assert.Equal(0, code);
            Assert.Contains("\tsandbox_font_smoke_complete\t", trace);
            // A bare trace prefix, given first, keeps the default trace path.
            (code, trace) = Run("--rounds-bugfixes-trace= --rounds-bugfixes-sandbox-font-smoke");
            Assert.Equal(0, code);
            Assert.Contains("\tsandbox_font_smoke_complete\t", trace);
        }

        [Fact]
        public void WindowSmokeCompletes()
        {
            (int code, string trace) = Run("--rounds-bugfixes-window-smoke");
            Assert.Equal(0, code);
            Assert.Contains("\twindow_smoke_complete\twindow=1600x900", trace);
        }

        [Fact]
        public void LocalSmokeRunsAsFarAsTheStandInLets()
        {
            // The stand-in deals no cards and plays no rounds, so the run ends at the first held-fire
            // check, which finds no test card and fails with exit code 2.
            (int code, string trace) = Run("--rounds-bugfixes-local-smoke");
            Assert.Equal(2, code);
            Assert.Contains("\tbugfixes_local_started\t", trace);
            Assert.Contains("\tbugfixes_local_menu_closed\tstage=initial", trace);
        }
    }
}
