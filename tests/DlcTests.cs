/*
 * Tests the DLC list and DLC installation by driving the form through Host. Packages are written
 * as byte arrays from Host.Package, and their folder is typed into dlcBox. ScanDlc must run before
 * h.Dlc reflects any change on disk. Installation runs through h.Step, which returns the log text,
 * and is only tried after the repo has been cloned and built by its own scripts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The DLC list, the package header it reads, and "Install DLC" through the SDK stand-in (jobs 7
// and 8).
public class DlcTests
{
    /// <summary>
    /// Read from the form type so that the packages made here carry the title the scanner accepts.
    /// TitleId + 1 then gives a package of another game.
    /// </summary>
    private static readonly uint TitleId = (uint)Host.Static("TitleId");

    [Fact]
    public void ScanListsThisGamesPackagesByHeaderNameSorted()
    {
        using (Host h = new Host())
        {
            string dir = Path.Combine(h.Dir, "dlc");
            // The sub folder checks that the scan descends into subdirectories: B2 lives only
            // there, yet it is listed.
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "A1"), Host.Package("LIVE", TitleId, 2, "Zombie pack"));
            File.WriteAllBytes(Path.Combine(dir, "sub/B2"), Host.Package("PIRS", TitleId, 2, "alpha costume"));
            // An empty header name falls back to the file name, so this package is listed as C3.
            File.WriteAllBytes(Path.Combine(dir, "C3"), Host.Package("CON ", TitleId, 2, ""));
            // A package of another title must be left out of the list entirely.
            File.WriteAllBytes(Path.Combine(dir, "D4"), Host.Package("LIVE", TitleId + 1, 2, "Other title"));
            h.Get<TextBox>("dlcBox").Text = dir;
            h.Call("ScanDlc");
            string later = "They can be installed once the game is built.";
            // Sorting ignores case, so "alpha costume" comes before "C3" and "Zombie pack". The
            // closing line appears because the game isn't built yet.
            Assert.Equal(new[] { "• alpha costume", "• C3", "• Zombie pack", later }, h.Dlc);

            // A package saved under the form's Bundle file name turns every other package into a
            // member. Members get a dash and "(in Single Pack)", while the bundle itself keeps the
            // bullet.
            File.WriteAllBytes(Path.Combine(dir, (string)Host.Static("Bundle")), Host.Package("LIVE", TitleId, 2, "Single pack"));
            h.Call("ScanDlc");
            Assert.Equal(new[]
            {
                "– alpha costume  (in Single Pack)", "– C3  (in Single Pack)", "• Single pack", "– Zombie pack  (in Single Pack)", later
            }, h.Dlc);

            // The root folder holds no packages of this title. A whitespace-only entry counts as
            // no folder chosen.
            h.Get<TextBox>("dlcBox").Text = h.Root;
            h.Call("ScanDlc");
            Assert.Equal(new[] { "No DLC packages of this game there." }, h.Dlc);
            h.Get<TextBox>("dlcBox").Text = " ";
            h.Call("ScanDlc");
            Assert.Equal(new[] { "Choose the folder with your DLC packages." }, h.Dlc);
        }
    }

    [Fact]
    public void PackageNameChecksMagicTitleTypeAndLength()
    {
        // Host.OnFile runs PackageName on the given bytes. It returns the header's display name,
        // or null when the header doesn't qualify.
        Func<byte[], string> name = b => (string)Host.OnFile("PackageName", b);
        Assert.Equal("Pack", name(Host.Package("LIVE", TitleId, 2, "Pack")));
        Assert.Equal("Pack", name(Host.Package("PIRS", TitleId, 2, "Pack")));
        // "CON " with a trailing space is a third accepted magic. Leading spaces and everything
        // from the first NUL onward are dropped from the name.
        Assert.Equal("Pack", name(Host.Package("CON ", TitleId, 2, " Pack\0after")));
        // A 128-character name comes back whole.
        Assert.Equal(new string('n', 128), name(Host.Package("LIVE", TitleId, 2, new string('n', 128))));
        // A wrong magic, another title and a type field of 1 each make PackageName return null.
        Assert.Null(name(Host.Package("LIVX", TitleId, 2, "Pack")));
        Assert.Null(name(Host.Package("LIVE", TitleId + 1, 2, "Pack")));
        Assert.Null(name(Host.Package("LIVE", TitleId, 1, "Pack")));
        // A header cut to 1297 bytes is too short to hold the name, so the reader must return null
        // instead of failing.
        Assert.Null(name(Host.Package("LIVE", TitleId, 2, "Pack").Take(1297).ToArray()));
    }

    [Fact]
    public void InstallDlcUnpacksNewPackagesAndRemovesAFailedOne()
    {
        using (Host h = new Host())
        {
            // The SDK and the game are built by the stand-in repo's own scripts, as a user working in
            // the source folder builds them.
            h.Sh("git clone -q source '" + h.Get<string>("repo") + "' && cd '" + h.Get<string>("repo") + "' && " +
                "powershell.exe -NoProfile -File build-sdk.ps1 && powershell.exe -NoProfile -File build.ps1 relwithdebinfo");
            // The packages are placed only after the build, so the install button can enable.
            string dir = Path.Combine(h.Root, "DLC");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "A1"), Host.Package("LIVE", TitleId, 2, "Costume"));
            File.WriteAllBytes(Path.Combine(dir, "B2"), Host.Package("PIRS", TitleId, 2, "Stage"));
            h.Get<TextBox>("dlcBox").Text = dir;
            h.Call("ScanDlc");
            Assert.True(h.Enabled("installDlc"));

            // Each package is unpacked into its own folder under ContentDir, named after the
            // package's file.
            string log = h.Step("InstallDlc");
            string content = h.Get<string>("ContentDir");
            Assert.Contains("Installing Costume...", log);
            Assert.Contains("DLC installed.", log);
            // B2 ends up as ContentDir/B2/B2 with the same bytes as the source file.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "B2")), File.ReadAllBytes(Path.Combine(content, "B2", "B2")));
            // Once every entry shows as installed, the button turns off because nothing is left to
            // install.
            Assert.Equal(new[] { "✔ Costume  (installed)", "✔ Stage  (installed)" }, h.Dlc);
            Assert.False(h.Enabled("installDlc"));

            // An SDK that makes the package's folder, then fails.
            File.WriteAllBytes(Path.Combine(dir, "C3"), Host.Package("LIVE", TitleId, 2, "Bonus"));
            // Replaces the SDK with a shell script. The script creates the folder given as its
            // fourth argument, with backslashes turned into slashes, then exits with status 1.
            File.WriteAllText(h.Get<string>("Sdk"), "#!/bin/sh\nmkdir -p \"$(echo \"$4\" | tr '\\\\' /)\"\nexit 1\n");
            h.Call("ScanDlc");
            log = h.Step("InstallDlc");
            Assert.EndsWith("Stopped: see the messages above.\n", log);
            // The half-made C3 folder must be removed after the failure, so the package still
            // counts as not installed.
            Assert.False(Directory.Exists(Path.Combine(content, "C3")));
            // Bonus sorts first and keeps the plain bullet of an uninstalled package.
            Assert.Equal("• Bonus", h.Dlc[0]);
            Assert.True(h.Enabled("installDlc"));
        }
    }
}
