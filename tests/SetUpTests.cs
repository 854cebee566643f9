/*
 * Tests the set-up step end to end, using a disc image that xorriso builds from a small folder. It
 * also tests the header check that decides whether game files are the supported release, and the
 * gate that check puts on Play. Every image made here has a header the check rejects, so set-up is
 * expected to stop there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// "Set up and build" through the stand-ins, the release check it stops at, and the Play gate
// (jobs 6 and 10).
public class SetUpTests
{
    // A made-up game image: "XEX2", then the header's end as a big-endian offset at byte 8.
    private static byte[] Xex(string magic, int offset)
    {
        // Bytes 4 to 7 stay zero, bytes 8 to 11 receive the offset, and the trailing text gives
        // the file a body.
        byte[] b = Encoding.ASCII.GetBytes(magic + "\0\0\0\0" + "\0\0\0\0" + "made-up game image");
        // Reversing BitConverter's little-endian bytes gives the big-endian form, so 16 becomes 00
        // 00 00 10.
        BitConverter.GetBytes(offset).Reverse().ToArray().CopyTo(b, 8);
        return b;
    }

    /// <summary>
    /// Builds disc.iso under h.Dir with Media in it, and with default.xex too when xex is true,
    /// then returns the image's path.
    /// </summary>
    private static string Disc(Host h, bool xex)
    {
        Directory.CreateDirectory(Path.Combine(h.Dir, "disc/Media/movies"));
        File.WriteAllText(Path.Combine(h.Dir, "disc/Media/movies/a.bin"), "clip");
        if (xex) File.WriteAllBytes(Path.Combine(h.Dir, "disc/default.xex"), Xex("XEX2", 16));
        h.Sh("xorriso -as mkisofs -quiet -R -o disc.iso disc");
        return Path.Combine(h.Dir, "disc.iso");
    }

    [Fact]
    public void SetUpClonesBuildsTheSdkExtractsAndStopsAtTheReleaseCheck()
    {
        using (Host h = new Host())
        {
            // Tools must be installed first, or set-up refuses.
            h.Step("InstallTools");
            h.Get<TextBox>("isoBox").Text = Disc(h, true);
            string log = h.Step("SetUp");
            Assert.Contains("Downloading the ", log);
            Assert.Contains("Building the ReXGlue SDK...", log);
            Assert.Contains("Extracting the disc image...", log);
            Assert.Contains("This disc isn't the supported release", log);
            Assert.EndsWith("Stopped: see the messages above.\n", log);
            // The _disc extraction folder is removed once the check fails.
            Assert.False(Directory.Exists(Path.Combine(h.Root, "_disc")));
            Assert.StartsWith("✔  Source: ", h.Text("source"));
            Assert.Equal("✔  ReXGlue SDK built", h.Text("sdk"));
            Assert.StartsWith("✖  Game files", h.Text("game"));

            // A new commit in source gives the second run an update to pull. The SDK, already
            // built, isn't rebuilt.
            h.Sh("cd source && echo news > NEWS && git add NEWS && git -c user.name=t -c user.email=t@localhost commit -qm news");
            log = h.Step("SetUp");
            Assert.Contains("Updating the source...", log);
            Assert.DoesNotContain("Building the ReXGlue SDK...", log);
            Assert.True(File.Exists(Path.Combine(h.Get<string>("repo"), "NEWS")));
        }
    }

    [Fact]
    public void SetUpRefusesWithoutToolsDiscOrAFreeSourceFolder()
    {
        using (Host h = new Host())
        {
            Assert.Contains("Install the build tools first (Install tools).", h.Step("SetUp"));
            h.Step("InstallTools");
            string repo = h.Get<string>("repo");
            // A repo folder that holds anything else is refused instead of being overwritten.
            Directory.CreateDirectory(Path.Combine(repo, "other"));
            Assert.Contains(repo + " exists but isn't the ", h.Step("SetUp"));
            // Deleting the folder lets the next check, the missing disc, be reached.
            Directory.Delete(repo, true);
            Assert.Contains("Choose your disc image (.iso) under Game.", h.Step("SetUp"));
            h.Get<TextBox>("isoBox").Text = Disc(h, false);
            Assert.Contains("That image has no default.xex and Media: is it the game disc?", h.Step("SetUp"));
            Assert.False(Directory.Exists(Path.Combine(h.Root, "_disc")));
        }
    }

    [Fact]
    public void ReleaseCheckRefusesBadHeadersAndOtherImages()
    {
        // Every case must be rejected: a wrong magic, an offset of 0, a negative offset, an offset
        // past the data, the image's own offset of 16, and a file cut short of the header.
        Func<byte[], bool> check = b => (bool)Host.OnFile("XexSupported", b);
        Assert.False(check(Xex("XEX1", 16)));
        Assert.False(check(Xex("XEX2", 0)));
        Assert.False(check(Xex("XEX2", -1)));
        Assert.False(check(Xex("XEX2", 30)));
        Assert.False(check(Xex("XEX2", 16)));
        Assert.False(check(Xex("XEX2", 16).Take(15).ToArray()));
    }

    [Fact]
    public void PlayAndTheLauncherStayOffWhileTheGameFilesFailTheReleaseCheck()
    {
        using (Host h = new Host())
        {
            string exe = h.Get<string>("GameExe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
            // The game files exist but fail the release check, so Play and the launcher stay off
            // even though the build is done.
            File.WriteAllBytes(Path.Combine(h.Root, "default.xex"), Xex("XEX2", 16));
            Directory.CreateDirectory(Path.Combine(h.Root, "Media"));
            h.Call("RefreshStatus");
            Assert.StartsWith("✔  Game built: ", h.Text("build"));
            Assert.StartsWith("✖  Game files", h.Text("game"));
            Assert.False(h.Enabled("play") || h.Enabled("gameLauncher"));
        }
    }
}
