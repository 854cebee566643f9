/*
 * Tests the main window through Host: its start-up state, the root folder, the file dialog, the
 * close prompt, the log's size bound and the drawing of the Toggle control. Dialogs are answered
 * by callbacks registered with h.Answer before the call that opens them. Private members are read
 * through h.Get, h.Text and h.Enabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The window itself: start, folder, disc box, closing, log and the toggle control (jobs 1, 2, 5,
// 11, 12 and 13).
public class FormTests
{
    [Fact]
    public void OpensWithEveryPartAndSaysWhatIsMissing()
    {
        using (Host h = new Host())
        {
            Assert.NotNull(Host.Static("Banner"));
            Assert.NotNull(Host.Static("Logo"));
            Assert.Equal(h.Root, h.Text("rootBox"));
            // A fresh host has none of the tools, so all of them are named on one line.
            Assert.Equal("✖  Missing: Git, Visual Studio 2026 with C++ and Clang", h.Text("tools"));
            Assert.StartsWith("✖  Game files: choose your disc image", h.Text("game"));
            Assert.Equal("✖  Source: downloaded when you set up", h.Text("source"));
            Assert.StartsWith("✖  ReXGlue SDK: built when you set up", h.Text("sdk"));
            Assert.StartsWith("✖  Game: built when you set up", h.Text("build"));
            Assert.Equal(new[] { "Choose the folder with your DLC packages." }, h.Dlc);
            // Only the actions that need nothing installed start enabled. Play, the launcher and
            // DLC install wait for a build.
            Assert.True(h.Enabled("runSetup") && h.Enabled("installTools") && h.Enabled("browseRoot"));
            Assert.False(h.Enabled("play") || h.Enabled("gameLauncher") || h.Enabled("installDlc"));
        }
    }

    [Fact]
    public void SetRootMovesTheRepoAndLoadsItsOptionsAndABlankEntryChangesNothing()
    {
        using (Host h = new Host())
        {
            string other = Path.Combine(h.Dir, "other");
            Directory.CreateDirectory(other);
            // The first SetRoot moves to "other", so ConfigFile points under it before the config
            // is written.
            h.Call("SetRoot", other);
            Directory.CreateDirectory(Path.GetDirectoryName(h.Get<string>("ConfigFile")));
            File.WriteAllText(h.Get<string>("ConfigFile"), "[gpu]\nresolution_scale_x = 1\n");
            // The entry has a "./" segment and a trailing space, and SetRoot must normalise it
            // back to the plain "other" path.
            h.Get<TextBox>("rootBox").Text = h.Dir + "/./other ";
            h.Call("SetRoot", h.Text("rootBox"));

            Assert.Equal(other, h.Text("rootBox"));
            // The repo folder keeps its own name but moves under the new root.
            Assert.Equal(Path.Combine(other, Path.GetFileName(h.Get<string>("repo"))), h.Get<string>("repo"));
            // Options are reloaded from the new root's config, so scale 1 selects the first radio
            // button.
            Assert.True(h.Get<RadioButton[]>("scale")[0].Checked);
            // A whitespace-only root is ignored, so the previous root stays.
            h.Call("SetRoot", "  ");
            Assert.Equal(other, h.Text("rootBox"));
        }
    }

    [Fact]
    public void TheChosenDiscImageLandsInTheBox()
    {
        using (Host h = new Host())
        {
            string iso = Path.Combine(h.Dir, "disc.iso");
            File.WriteAllText(iso, "");
            // The callback is registered before PickIso opens the dialog, so it acts on that
            // dialog.
            h.Answer(d =>
            {
                // The file name box is the empty one of the two plain combo boxes.
                Host.Find(d, c => c.GetType() == typeof(ComboBox) && c.Text.Length == 0).Text = iso;
                // Clicking Open closes the dialog, and PickIso then copies the chosen path into
                // isoBox.
                Host.Click(d, "Open");
            });
            h.Call("PickIso");
            Assert.Equal(iso, h.Text("isoBox"));
        }
    }

    [Fact]
    public void ClosingDuringAStepAsksAndNoKeepsTheWindow()
    {
        using (Host h = new Host())
        {
            // While busy is set, closing the window asks first.
            h.Set("busy", true);
            string question = null;
            h.Answer(d =>
            {
                question = d.Text;
                Host.Click(d, "No");
            });
            h.Form.Close();
            // The prompt's title is the window's title. Answering No cancels the close, so the
            // form stays undisposed and visible.
            Assert.Equal(h.Form.Text, question);
            Assert.False(h.Form.IsDisposed);
            Assert.True(h.Form.Visible);
        }
    }

    [Fact]
    public void LogKeepsLinesInOrderAndDropsTheOldestHalfPastItsBound()
    {
        using (Host h = new Host())
        {
            h.Call("Log", "first");
            // A null line adds nothing, not even an empty line.
            h.Call("Log", (string)null);
            h.Call("Log", "second");
            Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, h.Text("log"));

            // This long line pushes the text past the log's bound. The next Log keeps only what
            // follows the first 200000 characters, then appends its own line.
            h.Call("Log", new string('x', 400000));
            string full = h.Text("log");
            h.Call("Log", "last");
            Assert.Equal(full.Substring(200000) + "last" + Environment.NewLine, h.Text("log"));
        }
    }

    [Fact]
    public void ToggleDrawsItsTrackAndKnobForEachState()
    {
        using (Form f = new Form { BackColor = Color.Black })
        {
            // Toggle is created through reflection, with non-public constructors allowed, from the
            // form's assembly.
            CheckBox t = (CheckBox)Activator.CreateInstance(Host.Type.Assembly.GetType("Toggle"), true);
            t.Width = 100;
            f.Controls.Add(t);
            // Renders the toggle to a bitmap and samples row 13 at column x. Alpha is dropped so
            // colours compare by RGB alone.
            Func<int, Color> at = x =>
            {
                using (Bitmap b = new Bitmap(t.Width, t.Height))
                {
                    t.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                    Color c = b.GetPixel(x, 13);
                    return Color.FromArgb(c.R, c.G, c.B);
                }
            };
            Color accent = (Color)Host.Static("Accent"), knob = (Color)Host.Static("Fg");

            t.Checked = true;
            // When checked, the track at x=8 takes the accent colour and the knob sits at x=27.
            Assert.Equal(accent, at(8));
            Assert.Equal(knob, at(27));
            t.Checked = false;
            // When unchecked, the knob moves to x=11 and the track at x=30 takes a fixed colour.
            Assert.Equal(Color.FromArgb(88, 82, 94), at(30));
            Assert.Equal(knob, at(11));
            // Setting the private hot field lightens the unchecked track by 0.2 through
            // ControlPaint.Light.
            t.GetType().GetField("hot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(t, true);
            Assert.Equal(ControlPaint.Light(Color.FromArgb(88, 82, 94), .2f), at(30));
            t.Checked = true;
            // Disabled takes precedence over checked: the track gets another fixed colour instead
            // of the accent.
            t.Enabled = false;
            Assert.Equal(Color.FromArgb(60, 56, 64), at(8));
        }
    }
}
