/*
 * Tests the tools line and Install tools. A host starts with no tools, and Install tools installs
 * them through winget. An existing build tools install only gets components added, and a Host made
 * with false has no winget, so the step stops.
 */
using Xunit;

// The tools status line and "Install tools" through the winget, vswhere and Installer stand-ins
// (jobs 3 and 4).
public class ToolsTests
{
    [Fact]
    public void InstallToolsInstallsGitAndTheBuildTools()
    {
        using (Host h = new Host())
        {
            string log = h.Step("InstallTools");
            Assert.Contains("Installing Git...", log);
            Assert.Contains("Installing Visual Studio Build Tools 2026", log);
            Assert.Contains("Build tools are ready.\nDone.", log);
            Assert.Equal("✔  Git and Visual Studio 2026 with C++ and Clang are installed", h.Text("tools"));
            Assert.False(h.Enabled("installTools"));
        }
    }

    [Fact]
    public void InstallToolsAddsTheComponentsToAnExistingVisualStudio()
    {
        using (Host h = new Host())
        {
            // Pre-installs Git and the build tools with a single workload, so the status names
            // only the missing C++ and Clang part.
            h.Sh("w=data/Microsoft/WindowsApps/winget.exe; $w install --id Git.Git && " +
                "$w install --id Microsoft.VisualStudio.BuildTools --override '--add Microsoft.VisualStudio.Workload.VCTools'");
            h.Call("RefreshStatus");
            Assert.Equal("✖  Missing: Visual Studio 2026 with C++ and Clang", h.Text("tools"));
            Assert.True(h.Enabled("installTools"));

            string log = h.Step("InstallTools");
            // The existing install under h.Dir is modified, not installed again.
            Assert.Contains("Adding the C++ tools and Clang to " + h.Dir + "/Microsoft Visual Studio/18/BuildTools...", log);
            Assert.DoesNotContain("Installing", log);
            Assert.Contains("Build tools are ready.", log);
            Assert.False(h.Enabled("installTools"));
        }
    }

    [Fact]
    public void InstallToolsWithoutWingetSaysSoAndStops()
    {
        using (Host h = new Host(false))
        {
            string log = h.Step("InstallTools");
            Assert.StartsWith("winget isn't available.", log);
            Assert.EndsWith("Stopped: see the messages above.\n", log);
            // After the failure the button stays enabled so the step can be run again.
            Assert.True(h.Enabled("installTools"));
        }
    }
}
