using System.Diagnostics;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace DapUp.Tests
{
    /// <summary>One short test for each job in shared/JOBS.md, numbered as there.</summary>
    public class JobTests
    {
        [Fact]
        public void Job01_LoadLogsWritesMigratedPreferencesAndBuildsTheMenu()
        {
            using Session s = new Session();
            Assert.Contains("[DapUp] Fusion sync ready.", s.Log);
            Assert.Contains("[DapUp] DapUp loaded (17 sounds). Go give somebody a high five.", s.Log);
            Assert.Contains("[DapUp]\n", s.Prefs);
            foreach (string line in new[] { "TouchRangeCm = 16", "MinSwingSpeedTenths = 15", "RollEffect = 2", "PrefsVersion = 4" })
                Assert.Contains(line, s.Prefs);
            Assert.Equal(new[] { "Colors", "Features", "Feel", "Advanced", "Test Effects" }, s.Menu().Pages.Select(p => p.Name));
        }

        [Fact]
        public void Job01_WithoutLabFusionTheStartStillLoads()
        {
            string dir = Directory.CreateTempSubdirectory("dapup-start-").FullName;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "example.dll")}\" --no-fusion 1")
            { WorkingDirectory = dir, RedirectStandardOutput = true };
            using Process p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(dir, true);
            Assert.Contains("[DapUp] Fusion not found, multiplayer sync is off (everything else works).", output);
            Assert.Contains("DapUp loaded (17 sounds)", output);
        }
    }
}
