/*
 * Tests the options panel and the line-based config helpers beneath it. LoadOptions reads
 * ConfigFile into the controls, and SaveOptions writes the controls back. The static FindSection,
 * FindKey, Get and Set work on a list of lines that Set edits in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The game's options and the config reader and writer they rest on (job 9).
public class OptionsTests
{
    [Fact]
    public void LoadOptionsClampsValuesAndKeepsTheDefaultsOfMissingKeys()
    {
        using (Host h = new Host())
        {
            string config = h.Get<string>("ConfigFile");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // A scale of 9 clamps to the last radio button, a negative filter shows as Game
            // default, and a non-boolean mnk_mode counts as false.
            File.WriteAllText(config, "[gpu]\nresolution_scale_x = 9\nanisotropic_override = -7\nvsync = false\n[hid]\nmnk_mode = yes\n");
            h.Call("LoadOptions");
            Assert.True(h.Get<RadioButton[]>("scale")[2].Checked);
            Assert.Equal("Game default", h.Text("filter"));
            Assert.False(h.Get<CheckBox>("vsync").Checked);
            // Keys missing from the file leave these boxes at their checked defaults.
            Assert.True(h.Get<CheckBox>("mips").Checked && h.Get<CheckBox>("fullscreen").Checked && h.Get<CheckBox>("spacing").Checked);
            Assert.False(h.Get<CheckBox>("keyboard").Checked);

            // A scale of 0 clamps to the first button, and an unparsable filter yields 16x.
            File.WriteAllText(config, "[gpu]\nresolution_scale_x = 0\nanisotropic_override = x\n[hid]\nmnk_mode = true\n");
            h.Call("LoadOptions");
            Assert.True(h.Get<RadioButton[]>("scale")[0].Checked);
            Assert.Equal("16x", h.Text("filter"));
            Assert.True(h.Get<CheckBox>("keyboard").Checked);
        }
    }

    [Fact]
    public void SaveOptionsStartsFromTheTemplateAndWritesEveryOption()
    {
        using (Host h = new Host())
        {
            // Copying the source gives SaveOptions its template but no built game.
            h.Sh("cp -r source '" + h.Get<string>("repo") + "'");
            // Without GameExe, SaveOptions writes no config file.
            Assert.Null(h.Call("SaveOptions"));
            Assert.False(File.Exists(h.Get<string>("ConfigFile")));

            string exe = h.Get<string>("GameExe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
            h.Get<RadioButton[]>("scale")[2].Checked = true;
            // As the asserts below show, filter index 3 is saved as anisotropic_override 2, and
            // scale button 2 is saved as 3 on both axes.
            h.Get<ComboBox>("filter").SelectedIndex = 3;
            h.Get<CheckBox>("keyboard").Checked = true;
            h.Get<CheckBox>("vsync").Checked = false;
            Assert.Null(h.Call("SaveOptions"));

            byte[] bytes = File.ReadAllBytes(h.Get<string>("ConfigFile"));
            // The file must not start with a UTF-8 byte order mark.
            Assert.NotEqual(0xEF, bytes[0]);
            List<string> c = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            Assert.Contains("vsync_mode = 1", c);
            Assert.Equal("3", Get(c, "gpu", "resolution_scale_x"));
            Assert.Equal("3", Get(c, "gpu", "resolution_scale_y"));
            Assert.Equal("2", Get(c, "gpu", "anisotropic_override"));
            Assert.Equal("false", Get(c, "gpu", "vsync"));
            Assert.Equal("true", Get(c, "gpu.xenos", "generate_missing_mips"));
            Assert.Equal("true", Get(c, "ui", "fullscreen"));
            Assert.Equal("true", Get(c, "onechanbara", "proportional_text"));
            Assert.Equal("true", Get(c, "hid", "mnk_mode"));
            // game_root is written as the root path in single quotes.
            Assert.Contains("game_root = '" + h.Root + "'", c);
        }
    }

    /// <summary>
    /// Calls the form's static Get through reflection. It returns the value of key in section, or
    /// null.
    /// </summary>
    private static string Get(List<string> lines, string section, string key)
    {
        return (string)Host.CallStatic("Get", lines, section, key);
    }

    [Fact]
    public void ConfigReaderAndWriterFindSectionsAndKeysExactly()
    {
        List<string> c = new List<string>
        {
            "[gpu.xenos]", "vsync = gpu.xenos", "[gpu]", "  vsync_mode = 1", "  vsync = \"true\" # on", "fullscreen = 'x'", "[gpu]", "extra = 1"
        };
        // The array lets reflection pass the by-ref third argument. After the call it holds 6, the
        // index of the next header, where the first [gpu] section ends.
        object[] gpu = { c, "gpu", 0 };
        // [gpu.xenos] isn't taken for [gpu].
        Assert.Equal(2, Host.CallStatic("FindSection", gpu));
        Assert.Equal(6, gpu[2]);
        Assert.Equal(-1, Host.CallStatic("FindSection", c, "ui", 0));
        // Only the first [gpu] section is searched. The indented vsync at index 4 is found,
        // vsync_mode isn't mistaken for it, and extra in the second [gpu] section gives -1.
        Assert.Equal(4, Host.CallStatic("FindKey", c, "gpu", "vsync"));
        Assert.Equal(-1, Host.CallStatic("FindKey", c, "gpu", "extra"));
        // Surrounding quotes of either kind and a trailing # comment are stripped from the value.
        Assert.Equal("true", Get(c, "gpu", "vsync"));
        Assert.Equal("x", Get(c, "gpu", "fullscreen"));
        Assert.Null(Get(c, "ui", "fullscreen"));

        // Set replaces an existing value but keeps the line's indent. It inserts a new key right
        // after the section header, and when the section is missing it appends a blank line, the
        // header and the key.
        Host.CallStatic("Set", c, "gpu", "vsync", "false");
        Host.CallStatic("Set", c, "gpu", "scale", "2");
        Host.CallStatic("Set", c, "ui", "fullscreen", "true");
        Assert.Equal(new List<string>
        {
            "[gpu.xenos]", "vsync = gpu.xenos", "[gpu]", "scale = 2", "  vsync_mode = 1", "  vsync = false", "fullscreen = 'x'", "[gpu]", "extra = 1",
            "", "[ui]", "fullscreen = true"
        }, c);
    }
}
