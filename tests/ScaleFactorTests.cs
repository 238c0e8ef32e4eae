using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Bauzeitenplan.Tests
{
    public class ScaleFactorTests
    {
        const string Exe = "BauzeitenplanerScaleFactor/bin/Debug/net48/BauzeitenplanerScaleFactor.exe";

        [Fact]
        public void PrintsScalingFactorAndMarksPhantomJsDpiAware()
        {
            // A display of 1440 rows at 120 dpi, Windows' 125 % setting; -displayfd picks a free
            // display number and writes it to standard output. -noreset: Mono's System.Drawing
            // connects twice, and a server resetting after the first would drop the second.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1920x1440x24 -dpi 120 -noreset")
            {
                RedirectStandardOutput = true,
            });
            string home = MonoProcess.NewFolder();
            try
            {
                string display = ":" + xvfb.StandardOutput.ReadLine();

                var run = MonoProcess.Run(Exe, new string[0], new Dictionary<string, string> { ["DISPLAY"] = display, ["HOME"] = home });

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("1.25", run.Output);
                string layers = File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows nt/currentversion/appcompatflags/layers/values.xml"));
                Assert.Matches(@"name=""[^""]*GANTT_PRINT\\phantomjs\.exe""\s+type=""string"">~ HIGHDPIAWARE VISTASP2<", layers);
            }
            finally
            {
                xvfb.Kill();
                xvfb.WaitForExit();
                Directory.Delete(home, true);
            }
        }
    }
}
