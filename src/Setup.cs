/*
 * Builds one Windows Forms window that prepares and launches a recompiled game. It checks for Git
 * and a Visual Studio install with the needed components, clones or updates the source, and builds
 * an SDK tool with a PowerShell script. It then extracts and verifies the game files from a disc
 * image, builds the game and writes its options file. Long steps run through Start on one
 * background thread at a time, guarded by busy, and report through Log, which moves lines back to
 * the UI thread; worker code touches controls only through Invoke. Every derived path comes from
 * the shared root and repo fields, so a change of folder goes through SetRoot, which reloads
 * options and status. RefreshStatus recomputes every status label and button state from what is on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// One-click setup for OneeVorteX. It runs as a normal (unprivileged) Windows application,
// falling back to UAC for the Visual Studio part.
internal class Setup : Form
{
    public const string Version = "1.0";
    /// <summary>
    /// Cloned into repo by SetUp when the source manifest is not there yet.
    /// </summary>
    private const string RepoUrl = "https://github.com/example-dev/OneeVorteX.git";
    /// <summary>
    /// Passed to vswhere as -requires and to the Visual Studio installer as --add entries, so
    /// FindVs(true) only finds an install that has all four.
    /// </summary>
    private static readonly string[] VsComponents =
    {
        "Microsoft.VisualStudio.Component.VC.Tools.x86.x64", // C++ build tools
        "Microsoft.VisualStudio.Component.VC.Llvm.Clang",    // Clang for Windows
        "Microsoft.VisualStudio.Component.VC.CMake.Project", // CMake support
        "Microsoft.VisualStudio.Component.Windows11SDK.26100"
    };

    // The release the game ships as: SHA-1 of the XEX image (header removed).
    private const string XexImageSha1 = "CB2CED07372D5F55745F4666B7D5F073B2A948ED";

    // Enough for the game files, the source and the SDK build.
    private const long NeededBytes = 20L * 1024 * 1024 * 1024;

    // Title id of the game (445007EA).
    private const uint TitleId = 0x445007EA;

    // The package that bundles the other DLC.
    private const string Bundle = "0E41D24F6DF2392835CE40B32CE630F900222C0444";

    // Colors of the launcher.
    public static readonly Color Bg = Color.FromArgb(24, 20, 27);
    /// <summary>
    /// Card backs text boxes, the list, the combo and plain buttons; Dim marks unmet statuses and
    /// notes; Accent colors headings and primary buttons; Good marks met statuses.
    /// </summary>
    public static readonly Color Card = Color.FromArgb(36, 31, 40);
    public static readonly Color Fg = Color.FromArgb(234, 228, 238);
    public static readonly Color Dim = Color.FromArgb(150, 142, 158);
    public static readonly Color Accent = Color.FromArgb(196, 30, 46);
    public static readonly Color Good = Color.FromArgb(110, 200, 120);
    /// <summary>
    /// Height of the painted banner panel; the first section starts 10 pixels below it.
    /// </summary>
    private const int HeaderHeight = 176;

    /// <summary>
    /// Holds default.xex, Media and the SDK tool under tools; it changes only through SetRoot, and
    /// never when inRepo is set.
    /// </summary>
    private string root;
    /// <summary>
    /// When not inRepo, this is always the OneeVorteX subfolder of root; GameExe, ConfigFile and
    /// ContentDir all derive from it.
    /// </summary>
    private string repo;
    /// <summary>
    /// True when the launcher's parent folder holds onechanbara_manifest.toml; the folder choice is
    /// then locked.
    /// </summary>
    private readonly bool inRepo;
    private readonly TextBox rootBox = new TextBox();
    private readonly TextBox isoBox = new TextBox();
    private readonly TextBox log = new TextBox();
    private readonly Label tools = new Label(), source = new Label(), sdk = new Label(), game = new Label(), build = new Label();
    /// <summary>
    /// Index i stands for resolution scale i + 1, so 720p is 1, 1440p is 2 and 2160p is 3.
    /// </summary>
    private readonly RadioButton[] scale = { new RadioButton(), new RadioButton(), new RadioButton() };
    /// <summary>
    /// SelectedIndex minus one is stored as anisotropic_override, so Game default is -1, Off is 0
    /// and 16x is 5.
    /// </summary>
    private readonly ComboBox filter = new ComboBox();
    /// <summary>
    /// Each one maps to one boolean config key, read in LoadOptions and written in SaveOptions.
    /// </summary>
    private readonly Toggle mips = new Toggle(), vsync = new Toggle(), fullscreen = new Toggle(), spacing = new Toggle(), keyboard = new Toggle();
    private readonly TextBox dlcBox = new TextBox();
    private readonly ListBox dlcList = new ListBox();
    private readonly Button installDlc = new Button();
    private readonly Button installTools = new Button(), runSetup = new Button(), play = new Button(), browseRoot = new Button();
    private readonly LinkLabel gameLauncher = new LinkLabel();
    /// <summary>
    /// True while a Start job runs; only one job runs at a time, and RefreshStatus disables the
    /// action buttons while it is set.
    /// </summary>
    private volatile bool busy;
    /// <summary>
    /// Rebuilt by ScanDlc on the UI thread; InstallDlc reads it from the worker thread.
    /// </summary>
    private readonly List<Package> packages = new List<Package>();
    /// <summary>
    /// Loaded once from embedded resources; null when missing, and PaintHeader then skips that
    /// image.
    /// </summary>
    private static readonly Image Banner = LoadImage("banner.png");
    private static readonly Image Logo = LoadImage("logo.png");

    /// <summary>
    /// Built by build-sdk.ps1; its presence marks the SDK step as done, and its vfs dump command
    /// extracts both the disc image and the DLC packages.
    /// </summary>
    private string Sdk { get { return Path.Combine(root, @"tools\rexglue-src\out\install\win-amd64\bin\rexglue.exe"); } }
    private string Xex { get { return Path.Combine(root, "default.xex"); } }
    private string Media { get { return Path.Combine(root, "Media"); } }
    /// <summary>
    /// Its existence marks the build as done and gates Play, the game launcher link, DLC install
    /// and option saving.
    /// </summary>
    private string GameExe { get { return Path.Combine(repo, @"out\build\win-amd64\RelWithDebInfo\onechanbara.exe"); } }
    private string ConfigFile { get { return Path.Combine(Path.GetDirectoryName(GameExe), "onechanbara.toml"); } }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }

    private Setup()
    {
        string here = Application.StartupPath;
        string above = Path.GetDirectoryName(here);
        // Example: a launcher in C:\G\OneeVorteX\bin with the manifest in C:\G\OneeVorteX gives
        // repo C:\G\OneeVorteX and root C:\G. Otherwise root is the launcher's own folder and repo
        // is its OneeVorteX subfolder.
        inRepo = above != null && File.Exists(Path.Combine(above, "onechanbara_manifest.toml"));
        repo = inRepo ? above : Path.Combine(here, "OneeVorteX");
        root = inRepo ? Path.GetDirectoryName(above) : here;

        Text = "OneeVorteX setup " + Version;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Bg;
        ForeColor = Fg;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // If the icon can't be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(720, 887);

        Panel header = new Panel { Location = Point.Empty, Size = new Size(720, HeaderHeight) };
        header.Paint += (s, e) => PaintHeader(e.Graphics, header.ClientRectangle);
        Controls.Add(header);

        // y is the running top of the next row; Section, Status and each row advance it.
        int y = HeaderHeight + 10;

        y = Section("Folder", 18, y, 684);
        Place(rootBox, 18, y, 590);
        rootBox.Text = root;
        rootBox.ReadOnly = inRepo;
        Place(browseRoot, 616, y - 1, 86);
        browseRoot.Text = "Browse...";
        Style(browseRoot, false);
        browseRoot.Click += delegate { PickFolder(); };
        // Leaving the box commits a typed path the same way the Browse dialog does.
        rootBox.Leave += delegate { SetRoot(rootBox.Text); };
        y += 28;
        Note(inRepo
            ? "Running from the source folder: the game files and tools go next to it."
            : "The source, the build tools and the game files go here (about 20 GB).", y);
        y += 28;

        y = Section("Build tools", 18, y, 684);
        Place(installTools, 18, y, 130);
        installTools.Text = "Install tools";
        Style(installTools, false);
        installTools.Click += delegate { Start(InstallTools); };
        tools.AutoSize = false;
        tools.Location = new Point(158, y + 4);
        tools.Size = new Size(544, 22);
        Controls.Add(tools);
        y += 38;

        y = Section("Game", 18, y, 684);
        Place(isoBox, 18, y, 590);
        Button isoBrowse = new Button();
        Place(isoBrowse, 616, y - 1, 86);
        isoBrowse.Text = "Browse...";
        Style(isoBrowse, false);
        isoBrowse.Click += delegate { PickIso(); };
        y += 30;
        y = Status(game, y);
        y = Status(source, y);
        y = Status(sdk, y);
        y = Status(build, y);

        y += 4;
        // From cardTop, Options and DLC sit side by side: the option column at x 18 with width
        // 336, and the DLC card at x 372 with width 330.
        int cardTop = y;
        int cardX = 372, cardW = 330;

        y = Section("Options", 18, cardTop, 336);
        string[] names = { "720p", "1440p", "2160p" };
        for (int i = 0; i < 3; i++)
        {
            scale[i].Text = names[i];
            scale[i].AutoSize = true;
            scale[i].ForeColor = Fg;
            scale[i].Location = new Point(18 + 76 * i, y);
            Controls.Add(scale[i]);
        }
        Controls.Add(new Label { Text = "render", ForeColor = Dim, AutoSize = true, Location = new Point(250, y + 2) });
        y += 30;
        filter.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.FlatStyle = FlatStyle.Flat;
        filter.BackColor = Card;
        filter.ForeColor = Fg;
        filter.Items.AddRange(new object[] { "Game default", "Off", "1x", "2x", "4x", "8x", "16x" });
        Place(filter, 18, y, 120);
        Controls.Add(new Label { Text = "texture filtering", ForeColor = Dim, AutoSize = true, Location = new Point(146, y + 3) });
        y += 32;

        mips.Text = "Generate missing mipmaps";
        Place(mips, 18, y, 330); y += 27;
        spacing.Text = "Proportional text spacing";
        Place(spacing, 18, y, 330); y += 27;
        keyboard.Text = "Keyboard as controller";
        Place(keyboard, 18, y, 330); y += 27;
        vsync.Text = "VSync";
        Place(vsync, 18, y, 330); y += 27;
        fullscreen.Text = "Fullscreen";
        Place(fullscreen, 18, y, 330); y += 27;
        // Bottom of the option column, used below to make the DLC card end at the same height.
        int left = y;

        y = cardTop;
        y = Section("DLC", cardX, y, cardW);
        Place(dlcBox, cardX, y, cardW - 94);
        Button dlcBrowse = new Button();
        Place(dlcBrowse, cardX + cardW - 86, y - 1, 86);
        dlcBrowse.Text = "Browse...";
        Style(dlcBrowse, false);
        dlcBrowse.Click += delegate { PickDlc(); };
        dlcBox.Leave += delegate { ScanDlc(); };
        y += 30;
        dlcList.BackColor = Card;
        dlcList.ForeColor = Fg;
        dlcList.BorderStyle = BorderStyle.None;
        dlcList.IntegralHeight = false;
        dlcList.SelectionMode = SelectionMode.None;
        Place(dlcList, cardX, y, cardW);
        // The list stretches to 34 pixels above the bottom of the option column, and Install DLC
        // sits at left - 30, so both columns end together.
        dlcList.Height = left - y - 34;
        y = left - 30;
        Place(installDlc, cardX, y, 120);
        installDlc.Text = "Install DLC";
        Style(installDlc, false);
        installDlc.Click += delegate { Start(InstallDlc); };
        int right = y + 30;

        // The bottom buttons go 12 pixels below the taller of the two columns.
        y = Math.Max(left, right) + 12;
        Place(runSetup, 18, y, 160);
        runSetup.Text = "Set up and build";
        Style(runSetup, true);
        runSetup.Height = 34;
        runSetup.Click += delegate { Start(SetUp); };
        Place(play, 186, y, 110);
        play.Text = "Play";
        Style(play, true);
        play.Height = 34;
        play.Click += delegate { Play(); };
        gameLauncher.Text = "Game launcher";
        gameLauncher.AutoSize = true;
        gameLauncher.LinkColor = Fg;
        gameLauncher.ActiveLinkColor = Accent;
        gameLauncher.Location = new Point(312, y + 8);
        // Starts the game without --play and, unlike Play, without saving the options first.
        gameLauncher.LinkClicked += delegate { Launch(""); };
        Controls.Add(gameLauncher);
        y += 46;

        log.Multiline = true;
        log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.WordWrap = true;
        log.BackColor = Color.FromArgb(16, 13, 18);
        log.ForeColor = Color.FromArgb(200, 194, 206);
        log.BorderStyle = BorderStyle.None;
        log.Font = new Font("Consolas", 8.5f);
        Place(log, 18, y, 684);
        // The log fills the rest of the window, down to a 14-pixel margin.
        log.Height = ClientSize.Height - y - 14;

        try
        {
            // A sibling folder with a DLC in its name is where the packages usually are.
            string hint = Directory.GetDirectories(root).FirstOrDefault(
                d => Path.GetFileName(d).IndexOf("DLC", StringComparison.OrdinalIgnoreCase) >= 0);
            if (hint != null) dlcBox.Text = hint;
        }
        catch { }

        // ScanDlc needs dlcBox filled, and LoadOptions sets the controls from the current config.
        // RefreshStatus, which ScanDlc also calls, then settles the buttons once the options are
        // loaded.
        ScanDlc();
        LoadOptions();
        RefreshStatus();
        FormClosing += delegate (object s, FormClosingEventArgs e)
        {
            // Closing during a job needs confirmation; the worker is a background thread, so
            // quitting ends it with the process.
            if (busy && MessageBox.Show(this, "A step is still running. Quit anyway?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Sets position and width but keeps the control's own height. Single-line text boxes get the
    /// dark card look and Toggles get the light text color.
    /// </summary>
    private void Place(Control c, int x, int y, int w)
    {
        c.Location = new Point(x, y);
        c.Width = w;
        TextBox tb = c as TextBox;
        if (tb != null && !tb.Multiline)
        {
            tb.BackColor = Card;
            tb.ForeColor = Fg;
            tb.BorderStyle = BorderStyle.FixedSingle;
        }
        if (c is Toggle) c.ForeColor = Fg;
        Controls.Add(c);
    }

    // A heading with a rule under it; returns the y under it.
    private int Section(string name, int x, int y, int w)
    {
        Controls.Add(new Label
        {
            Text = name.ToUpperInvariant(),
            Font = new Font("Segoe UI Semibold", 9f),
            ForeColor = Accent,
            AutoSize = true,
            Location = new Point(x, y)
        });
        Controls.Add(new Label { BackColor = Color.FromArgb(60, 50, 64), Location = new Point(x, y + 20), Size = new Size(w, 1) });
        // 20 pixels for the heading, the 1-pixel rule at y + 20, then spacing.
        return y + 28;
    }

    private bool GameReady()
    {
        // default.xex and Media must both exist, and the XEX must hash to the supported release;
        // the whole file is reread on every call.
        return File.Exists(Xex) &&
            Directory.Exists(Media) &&
            XexSupported(Xex);
    }

    private static Image LoadImage(string name)
    {
        try
        {
            // The stream stays open, as the image reads from it for as long as it is drawn.
            Stream s = typeof(Setup).Assembly.GetManifestResourceStream(name);
            return s == null ? null : Image.FromStream(s);
        }
        catch { return null; }
    }

    private void PaintHeader(Graphics g, Rectangle r)
    {
        g.Clear(Bg);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

        if (Banner != null)
        {
            // The banner is scaled to the panel width and a band of rows is cropped from it.
            // Example: a 1440 x 900 banner in a 720 x 176 panel gives scale 0.5, a 352-row band
            // starting at (900 - 352) * 0.35 = 191.8, so the crop sits above the vertical center.
            float scale = (float)r.Width / Banner.Width;
            float h = r.Height / scale;
            g.DrawImage(Banner, r, new RectangleF(0, (Banner.Height - h) * 0.35f, Banner.Width, h), GraphicsUnit.Pixel);
        }

        // The bottom 60 pixels fade from transparent to the background color, top to bottom,
        // blending the banner into the form.
        Rectangle fade = new Rectangle(r.X, r.Bottom - 60, r.Width, 61);
        using (LinearGradientBrush b = new LinearGradientBrush(fade, Color.FromArgb(0, Bg), Bg, 90))
            g.FillRectangle(b, fade);

        if (Logo != null)
        {
            // The logo is drawn 30 pixels taller than the panel, keeps its aspect ratio, and is
            // shifted 22 up and 4 right so it overhangs the top and right edges; a 176-pixel panel
            // gives a height of 206.
            int h = r.Height + 30;
            int w = h * Logo.Width / Logo.Height;
            g.DrawImage(Logo, new Rectangle(r.Right - w + 4, r.Y - 22, w, h));
        }
    }

    private int Status(Label l, int y)
    {
        l.AutoSize = false;
        l.Location = new Point(18, y);
        l.Size = new Size(684, 22);
        l.ForeColor = Dim;
        Controls.Add(l);
        // Each status row is 22 pixels high with a 2-pixel gap.
        return y + 24;
    }

    private void Note(string text, int y, int x = 18)
    {
        Controls.Add(new Label { Text = text, ForeColor = Dim, AutoSize = true, Location = new Point(x, y) });
    }

    private static void Style(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.Height = 27;
        b.Cursor = Cursors.Hand;
        b.BackColor = primary ? Accent : Card;
        b.ForeColor = Fg;
        b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(76, 68, 82);
        b.FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(Accent, 0.15f) : Color.FromArgb(52, 46, 58);
    }

    private static void Mark(Label l, bool ok, string text)
    {
        // A met condition gets a check mark and the Good color; an unmet one gets a cross and the
        // Dim color.
        l.Text = (ok ? "✔  " : "✖  ") + text;
        l.ForeColor = ok ? Good : Dim;
    }

    private void SetRoot(string path)
    {
        // Ignored inside a source checkout or for blank input. An invalid path makes GetFullPath
        // throw and leaves root and repo unchanged.
        if (inRepo || string.IsNullOrWhiteSpace(path)) return;
        try { root = Path.GetFullPath(path.Trim()); }
        catch { return; }
        repo = Path.Combine(root, "OneeVorteX");
        // The box shows the normalized full path, and options and status are reloaded because
        // every derived path moved.
        rootBox.Text = root;
        LoadOptions();
        RefreshStatus();
    }

    private void PickFolder()
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = root, Description = "Folder for OneeVorteX" })
        {
            if (d.ShowDialog(this) == DialogResult.OK) SetRoot(d.SelectedPath);
        }
    }

    private void PickIso()
    {
        using (OpenFileDialog d = new OpenFileDialog
        {
            Filter = "Disc image (*.iso)|*.iso|All files (*.*)|*.*",
            Title = "Your Onechanbara: Bikini Samurai Squad disc image"
        })
        {
            if (d.ShowDialog(this) == DialogResult.OK) isoBox.Text = d.FileName;
        }
    }

    private static string FindOnPath(string exe, params string[] extra)
    {
        // Searches each PATH entry, then the extra folders, and returns the first full path where
        // exe exists, or null.
        IEnumerable<string> dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';').Concat(extra);
        foreach (string d in dirs)
        {
            try
            {
                // Entries are trimmed of spaces and quotes and empty entries are skipped; an entry
                // Path.Combine rejects is swallowed by the catch.
                string p = Path.Combine(d.Trim().Trim('"'), exe);
                if (d.Trim().Length > 0 && File.Exists(p)) return p;
            }
            catch { }
        }
        return null;
    }

    private static string Git()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Also looks in Git's default cmd folder, so a fresh winget install is found even when
        // this process's PATH lacks it.
        return FindOnPath("git.exe", Path.Combine(pf, @"Git\cmd"));
    }

    private static string VsWhere()
    {
        string progx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string p = Path.Combine(progx86, @"Microsoft Visual Studio\Installer\vswhere.exe");
        // vswhere is looked for only at the Visual Studio Installer's fixed location; null when it
        // is absent.
        return File.Exists(p) ? p : null;
    }

    private static string FindVs(bool complete)
    {
        string vswhere = VsWhere();
        if (vswhere == null) return null;
        // Asks for the newest install's path; with complete set, every VsComponents entry is
        // required.
        string args = "-latest -products * -version [18.0, -property installationPath";
        if (complete) args += " -requires " + string.Join(" ", VsComponents);
        string output;
        if (RunCapture(vswhere, args, out output) != 0) return null;
        // Takes the first non-blank output line. The result is null when vswhere is absent, exits
        // nonzero or names a missing folder.
        string path = output.Split('\n').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
        return path != null && Directory.Exists(path) ? path : null;
    }

    private static bool XexSupported(string path)
    {
        try
        {
            byte[] head = File.ReadAllBytes(path);
            // The file must start with XEX2; shorter or other files, and any read error, give
            // false.
            if (head.Length < 16 || head[0] != 'X' || head[1] != 'E' || head[2] != 'X' || head[3] != '2') return false;
            // Big-endian offset from bytes 8 to 11; bytes 00 00 30 00 give 0x3000 = 12288. It must
            // fall inside the file.
            int baseOffset = (head[8] << 24) | (head[9] << 16) | (head[10] << 8) | head[11];
            if (baseOffset <= 0 || baseOffset >= head.Length) return false;
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(head, baseOffset, head.Length - baseOffset)).Replace("-", "") == XexImageSha1;
        }
        catch { return false; }
    }

    private void RefreshStatus()
    {
        // Spawns vswhere and rereads the XEX on each call.
        bool g = Git() != null, v = FindVs(true) != null;
        Mark(tools, g && v, g && v
            ? "Git and Visual Studio 2026 with C++ and Clang are installed"
            : "Missing: " + string.Join(", ", new[] { g ? null : "Git", v ? null : "Visual Studio 2026 with C++ and Clang" }.Where(s => s != null)));
        bool x = GameReady();
        Mark(game, x, x
            ? "Game files ready (" + root + @"\default.xex, Media)"
            : "Game files: choose your disc image above; it is checked and extracted when you set up");
        bool src = File.Exists(Path.Combine(repo, "onechanbara_manifest.toml"));
        Mark(source, src, src ? "Source: " + repo : "Source: downloaded when you set up");
        bool sd = File.Exists(Sdk);
        Mark(sdk, sd, sd ? "ReXGlue SDK built" : "ReXGlue SDK: built when you set up (first time, about 10 minutes)");
        bool built = File.Exists(GameExe);
        Mark(build, built, built ? "Game built: " + GameExe : "Game: built when you set up (first time, 10 to 30 minutes)");

        // Install tools is enabled only while something is missing. Play and the launcher need
        // both a built exe and verified game files, and the folder stays locked during a job.
        installTools.Enabled = !busy && (!g || !v);
        runSetup.Enabled = !busy;
        play.Enabled = gameLauncher.Enabled = !busy && built && x;
        browseRoot.Enabled = !busy && !inRepo;
        rootBox.ReadOnly = busy || inRepo;
        // Install DLC needs the built game, the SDK tool and at least one package in the New
        // state.
        installDlc.Enabled = !busy && built && File.Exists(Sdk) && packages.Any(k => k.State == DlcState.New);
    }

    private void Log(string line)
    {
        // Process output events send a null line when a stream ends; those lines are dropped.
        if (line == null) return;
        // From another thread the call reposts itself with BeginInvoke and returns, so workers
        // never touch the text box.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Log), line); return; }
        // Past 400,000 characters the first 200,000 are discarded, keeping the log bounded.
        if (log.TextLength > 400000) log.Text = log.Text.Substring(200000);
        log.AppendText(line + Environment.NewLine);
    }

    private void Start(Func<bool> job)
    {
        // busy is set before RefreshStatus, so the buttons are disabled before the thread starts.
        if (busy) return;
        busy = true;
        RefreshStatus();
        new Thread(() =>
        {
            bool ok = false;
            // An exception counts as failure and is logged with its message.
            try { ok = job(); }
            catch (Exception e) { Log("Error: " + e.Message); }
            // busy is cleared, the status refreshed and the outcome logged on the UI thread, after
            // the job's own messages.
            BeginInvoke(new Action(() => { busy = false; RefreshStatus(); Log(ok ? "Done." : "Stopped: see the messages above."); }));
        }) { IsBackground = true }.Start();
    }

    private static int RunCapture(string file, string args, out string output)
    {
        // Runs the program hidden and returns its exit code with all of its standard output.
        ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using (Process p = Process.Start(info))
        {
            // Reading to the end before WaitForExit keeps a full pipe from stalling the child.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    // Runs a program, showing its output in the log. Must be called off the UI thread.
    // Returns the exit code.
    private int Run(string file, string args, string dir)
    {
        Log("> " + Path.GetFileName(file) + " " + args);
        ProcessStartInfo info = new ProcessStartInfo(file, args);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = dir;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        string git = Git();
        // Git's folder goes first on the child's PATH, so scripts and builds find git even when
        // this process's PATH doesn't list it.
        if (git != null) info.EnvironmentVariables["PATH"] = Path.GetDirectoryName(git) + ";" + info.EnvironmentVariables["PATH"];

        using (Process p = new Process())
        {
            p.StartInfo = info;
            p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { Log(e.Data); };
            p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { Log(e.Data); };
            p.Start();
            // Both streams are read asynchronously into the log; the parameterless WaitForExit
            // also waits for those handlers to finish.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    private int RunScript(string script, string args)
    {
        string path = Path.Combine(repo, script);
        // The script path is relative to repo, which is also the working directory; execution
        // policy is bypassed for this run only.
        return Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + path + "\" " + args, repo);
    }

    private int RunElevated(string file, string args)
    {
        Log("> " + Path.GetFileName(file) + " " + args + "   (as administrator)");
        try
        {
            // The shell's runas verb brings up the UAC prompt. Output isn't captured, only the
            // exit code.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Refusing the prompt raises Win32Exception, reported as -1.
            Log("Not allowed.");
            return -1;
        }
    }

    private bool InstallTools()
    {
        // Also looks in the per-user WindowsApps folder when winget is not on PATH.
        string winget = FindOnPath("winget.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps"));
        if (winget == null)
        {
            Log("winget isn't available. Install \"App Installer\" from the Microsoft Store, or install Git and Visual Studio Build Tools 2026 yourself.");
            return false;
        }

        if (Git() == null)
        {
            Log("Installing Git...");
            // A nonzero winget exit fails the step only if Git still can't be found afterwards.
            if (Run(winget, "install --id Git.Git --exact --source winget --accept-package-agreements --accept-source-agreements", root) != 0
                && Git() == null)
                return false;
        }

        if (FindVs(true) == null)
        {
            string add = string.Join(" ", VsComponents.Select(c => "--add " + c));
            // An existing install without the components is modified in place through its
            // installer, elevated; with no install at all, Build Tools is installed through
            // winget.
            string existing = FindVs(false);
            if (existing != null)
            {
                Log("Adding the C++ tools and Clang to " + existing + "...");
                string setup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Microsoft Visual Studio\Installer\setup.exe");
                int rc = RunElevated(setup, "modify --installPath \"" + existing + "\" " + add + " --passive --norestart");
                // 3010 is the Windows Installer code for success with a restart required, so it
                // counts as success.
                if (rc != 0 && rc != 3010)
                {
                    Log("The Visual Studio Installer stopped (" + rc + ").");
                    return false;
                }
            }
            else
            {
                Log("Installing Visual Studio Build Tools 2026 (several GB, it takes a while)...");
                // --override replaces the installer's arguments; the C++ workload plus each
                // component is added, and the inner quotes keep the whole string together.
                int rc = Run(winget, "install --id Microsoft.VisualStudio.BuildTools --exact --source winget " +
                    "--accept-package-agreements --accept-source-agreements " +
                    "--override \"--wait --passive --norestart --add Microsoft.VisualStudio.Workload.VCTools " + add + "\"", root);
                if (rc != 0 && FindVs(true) == null)
                {
                    Log("winget stopped (" + rc + ").");
                    return false;
                }
            }
            // The final recheck catches installs that reported success but still lack a component.
            if (FindVs(true) == null)
            {
                Log("Visual Studio still lacks a component; a restart of Windows may be needed.");
                return false;
            }
        }
        Log("Build tools are ready.");
        return true;
    }

    private bool SetUp()
    {
        // Steps run in order, each skipped when its output already exists: tools, free space,
        // source, SDK, game files, build, options, DLC rescan. Any failure returns false, and
        // Start then logs Stopped.
        if (Git() == null || FindVs(true) == null)
        {
            Log("Install the build tools first (Install tools).");
            return false;
        }

        Directory.CreateDirectory(root);
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
        // Only a first-time build warns, and the warning doesn't stop setup; >> 30 turns bytes
        // into GB, e.g. 12884901888 gives 12.
        if (!File.Exists(GameExe) && drive.AvailableFreeSpace < NeededBytes)
            Log("Warning: " + drive.Name + " has " + (drive.AvailableFreeSpace >> 30) + " GB free; the setup needs about 20 GB.");

        if (!File.Exists(Path.Combine(repo, "onechanbara_manifest.toml")))
        {
            // git clone refuses a non-empty target, so a foreign non-empty folder stops setup
            // before cloning.
            if (Directory.Exists(repo) && Directory.EnumerateFileSystemEntries(repo).Any())
            {
                Log(repo + " exists but isn't the OneeVorteX source. Move it away or pick another folder.");
                return false;
            }
            Log("Downloading the OneeVorteX source...");
            if (Run(Git(), "clone " + RepoUrl + " \"" + repo + "\"", root) != 0) return false;
        }
        else if (!inRepo)
        {
            Log("Updating the source...");
            // A failed pull isn't fatal. A checkout the launcher runs from is never pulled.
            if (Run(Git(), "-C \"" + repo + "\" pull --ff-only", root) != 0)
                Log("Couldn't update the source; building the one there.");
        }

        if (!File.Exists(Sdk))
        {
            Log("Building the ReXGlue SDK...");
            // The script's exit code and the built exe are both checked.
            if (RunScript("build-sdk.ps1", "") != 0 || !File.Exists(Sdk)) return false;
        }

        if (!GameReady() && !ExtractGame()) return false;

        Log("Building the game...");
        // The relwithdebinfo argument matches the RelWithDebInfo folder in GameExe.
        if (RunScript("build.ps1", "relwithdebinfo") != 0 || !File.Exists(GameExe)) return false;

        string error = null;
        // SaveOptions reads the option controls, so it runs on the UI thread through Invoke, which
        // waits; its error comes back through the captured variable.
        Invoke(new Action(delegate { error = SaveOptions(); }));
        if (error != null) { Log(error); return false; }
        Invoke(new Action(ScanDlc));
        Log("Ready: press Play.");
        return true;
    }

    // Extracts the game from the chosen disc image into the game folder. Returns
    // false after reporting what went wrong (may be called from the setup thread).
    private bool ExtractGame()
    {
        string iso = null;
        // The path is read on the UI thread, since this runs on the setup worker.
        Invoke(new Action(delegate { iso = isoBox.Text.Trim(); }));
        if (string.IsNullOrEmpty(iso) || !File.Exists(iso))
        {
            Log("Choose your disc image (.iso) under Game.");
            return false;
        }

        // _disc under root is a scratch folder, emptied first so leftovers can't pass the checks
        // below, and deleted after each failed check and after success.
        string tmp = Path.Combine(root, "_disc");
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Log("Extracting the disc image...");
        if (Run(Sdk, "vfs dump \"" + iso + "\" \"" + tmp + "\"", root) != 0) return false;

        string xex = Path.Combine(tmp, "default.xex");
        if (!File.Exists(xex) || !Directory.Exists(Path.Combine(tmp, "Media")))
        {
            Log("That image has no default.xex and Media: is it the game disc?");
            Directory.Delete(tmp, true);
            return false;
        }
        if (!XexSupported(xex))
        {
            Log("This disc isn't the supported release (Onechanbara: Bikini Samurai Squad, Xbox 360, title 445007EA).");
            Directory.Delete(tmp, true);
            return false;
        }

        // default.xex is overwritten, and MoveTree replaces same-named Media files, so a rerun
        // refreshes existing game files.
        File.Copy(xex, Xex, true);
        MoveTree(Path.Combine(tmp, "Media"), Media);
        Directory.Delete(tmp, true);
        Log("Game files are in " + root + ".");
        return true;
    }

    private static void MoveTree(string from, string to)
    {
        // Moves every file into to, recursively, replacing same-named files. The emptied source
        // folders remain, so the caller deletes the tree afterwards.
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
        {
            string target = Path.Combine(to, Path.GetFileName(f));
            if (File.Exists(target)) File.Delete(target);
            File.Move(f, target);
        }
        foreach (string d in Directory.GetDirectories(from)) MoveTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // The "content" folder the game reads packages from.
    private string ContentDir
    {
        // Located under the game exe folder; each installed package is a subfolder named after its
        // package file.
        get { return Path.Combine(Path.GetDirectoryName(GameExe), @"user\0000000000000000\445007EA\00000002"); }
    }

    private void PickDlc()
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = dlcBox.Text, Description = "Folder with your DLC packages" })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            dlcBox.Text = d.SelectedPath;
            // A new folder is scanned at once; a cancelled dialog keeps the old list.
            ScanDlc();
        }
    }

    /// <summary>
    /// New can be installed; Installed means its folder exists in ContentDir; InBundle means the
    /// bundle package covers it.
    /// </summary>
    private enum DlcState { New, Installed, InBundle }
    private class Package { public string File, Name; public DlcState State; }

    // Reads the name of a downloadable package from its header after checking its title id,
    // so no package name needs to be known in advance.
    private static string PackageName(string path)
    {
        try
        {
            const int NameOffset = 0x411;
            // Only the first 1298 bytes are read; shorter files are rejected.
            byte[] head = new byte[1298];
            using (FileStream f = File.OpenRead(path))
                if (f.Length < head.Length || f.Read(head, 0, head.Length) != head.Length) return null;

            string magic = Encoding.ASCII.GetString(head, 0, 4);
            // Files with any other four-byte tag are skipped, so any file in the folder can be
            // probed.
            if (magic != "LIVE" && magic != "PIRS" && magic != "CON ") return null;

            // Reads a big-endian 32-bit value at offset o.
            Func<int, uint> be = o => ((uint)head[o] << 24) | ((uint)head[o + 1] << 16) | ((uint)head[o + 2] << 8) | head[o + 3];
            // The value at 0x360 must equal TitleId and the one at 0x344 must be 2; anything else
            // is not treated as a package of this game.
            if (be(0x360) != TitleId || be(0x344) != 2) return null;

            // 256 bytes at NameOffset are 128 big-endian UTF-16 characters, cut at the first NUL.
            // An empty name is returned as is, and ScanDlc then shows the file name.
            string name = Encoding.BigEndianUnicode.GetString(head, NameOffset, 256);
            int end = name.IndexOf('\0');
            return (end >= 0 ? name.Substring(0, end) : name).Trim();
        }
        catch { return null; }
    }

    // Looks in the chosen folder for game packages and reports which are new.
    private void ScanDlc()
    {
        packages.Clear();
        string dir = dlcBox.Text.Trim();
        if (dir.Length > 0 && Directory.Exists(dir))
        {
            // Every file under the folder and its subfolders has its header probed.
            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                string name = PackageName(f);
                // Packages with the same file name count once, and the first one found is kept.
                if (name == null || packages.Any(k => Path.GetFileName(k.File) == Path.GetFileName(f))) continue;
                packages.Add(new Package { File = f, Name = name.Length > 0 ? name : Path.GetFileName(f) });
            }
        }

        // If the bundle is in the folder or already installed, every other uninstalled package
        // becomes InBundle and is not installed on its own.
        bool bundle = packages.Any(k => Path.GetFileName(k.File) == Bundle) ||
            Directory.Exists(Path.Combine(ContentDir, Bundle));
        foreach (Package k in packages)
        {
            string id = Path.GetFileName(k.File);
            k.State = Directory.Exists(Path.Combine(ContentDir, id))
                ? DlcState.Installed
                : bundle && id != Bundle ? DlcState.InBundle : DlcState.New;
        }
        // Sorted by display name, ignoring case.
        packages.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        dlcList.Items.Clear();
        foreach (Package k in packages)
            dlcList.Items.Add((k.State == DlcState.Installed ? "✔ " : k.State == DlcState.InBundle ? "– " : "• ")
                + k.Name + (k.State == DlcState.Installed ? "  (installed)" : k.State == DlcState.InBundle ? "  (in Single Pack)" : ""));
        // With no packages, the list explains why: no folder chosen, or no matching packages in
        // it.
        if (packages.Count == 0) dlcList.Items.Add(dir.Length == 0
            ? "Choose the folder with your DLC packages."
            : "No DLC packages of this game there.");
        else if (!File.Exists(GameExe)) dlcList.Items.Add("They can be installed once the game is built.");

        // Refreshes the buttons, since Install DLC depends on whether any package is New.
        RefreshStatus();
    }

    // Unpacks the new packages into the game's user content folder. Runs off the UI thread.
    private bool InstallDlc()
    {
        // Takes the New packages from the last scan. Each is dumped into a ContentDir folder named
        // after its file, the same name ScanDlc checks for Installed.
        List<Package> todo = packages.Where(k => k.State == DlcState.New).ToList();
        Directory.CreateDirectory(ContentDir);
        foreach (Package k in todo)
        {
            Log("Installing " + k.Name + "...");
            string dest = Path.Combine(ContentDir, Path.GetFileName(k.File));
            if (Run(Sdk, "vfs dump \"" + k.File + "\" \"" + dest + "\"", root) != 0)
            {
                // A failed dump removes its partial folder so the next scan doesn't show it as
                // installed; later packages are left for another run.
                try { if (Directory.Exists(dest)) Directory.Delete(dest, true); } catch { }
                // ScanDlc updates the list control, so it runs on the UI thread.
                Invoke(new Action(ScanDlc));
                return false;
            }
        }
        Invoke(new Action(ScanDlc));
        Log("DLC installed.");
        return true;
    }

    private void LoadOptions()
    {
        // A missing file or missing keys fall back to 1440p and 16x; the toggles default to on,
        // except keyboard, which is on only when mnk_mode is exactly true.
        List<string> c = File.Exists(ConfigFile) ? File.ReadAllLines(ConfigFile).ToList() : new List<string>();
        int scaleX, filterX;
        if (!int.TryParse(Get(c, "gpu", "resolution_scale_x"), out scaleX)) scaleX = 2;
        if (!int.TryParse(Get(c, "gpu", "anisotropic_override"), out filterX)) filterX = 5;
        // Clamped to 1 to 3: 4 picks 2160p, and 0 or less picks 720p.
        scale[Math.Max(1, Math.Min(3, scaleX)) - 1].Checked = true;
        // Clamped to -1 to 5 and shifted by one: 5 selects 16x and -1 selects Game default.
        filter.SelectedIndex = Math.Max(-1, Math.Min(5, filterX)) + 1;
        mips.Checked = Get(c, "gpu.xenos", "generate_missing_mips") != "false";
        vsync.Checked = Get(c, "gpu", "vsync") != "false";
        fullscreen.Checked = Get(c, "ui", "fullscreen") != "false";
        spacing.Checked = Get(c, "onechanbara", "proportional_text") != "false";
        keyboard.Checked = Get(c, "hid", "mnk_mode") == "true";
    }

    // Returns null, or the reason it couldn't.
    private string SaveOptions()
    {
        try
        {
            // Nothing is written before the game is built, since ConfigFile lives in the build
            // folder.
            if (!File.Exists(GameExe)) return null;
            string template = Path.Combine(repo, @"config\onechanbara.toml");
            // The existing config, else the source template, else an empty list, is edited in
            // place, so unrelated keys and comments survive.
            List<string> c = File.Exists(ConfigFile) ? File.ReadAllLines(ConfigFile).ToList()
                : File.Exists(template) ? File.ReadAllLines(template).ToList()
                : new List<string>();

            // With 2160p checked, index 2 gives "3" for both the x and y scale.
            string resolution = (Array.FindIndex(scale, r => r.Checked) + 1).ToString();
            Set(c, "gpu", "resolution_scale_x", resolution);
            Set(c, "gpu", "resolution_scale_y", resolution);
            Set(c, "gpu", "anisotropic_override", (filter.SelectedIndex - 1).ToString());
            Set(c, "gpu", "vsync", vsync.Checked ? "true" : "false");
            Set(c, "gpu.xenos", "generate_missing_mips", mips.Checked ? "true" : "false");
            Set(c, "ui", "fullscreen", fullscreen.Checked ? "true" : "false");
            Set(c, "onechanbara", "proportional_text", spacing.Checked ? "true" : "false");
            Set(c, "hid", "mnk_mode", keyboard.Checked ? "true" : "false");
            // Written single-quoted with forward slashes, e.g. root C:\G becomes 'C:/G'.
            Set(c, "title", "game_root", "'" + root.Replace('\\', '/') + "'");
            // Saved as UTF-8 without a byte order mark.
            File.WriteAllLines(ConfigFile, c, new UTF8Encoding(false));
            return null;
        }
        catch (Exception e) { return "Couldn't save the options: " + e.Message; }
    }

    // Minimal reader/writer for the game's config file: keys live under [section]
    // headers, one per line.
    private static int FindSection(List<string> lines, string section, out int end)
    {
        // Returns the [section] header's index, or -1, and sets end to the next header after it or
        // to lines.Count. Headers are matched exactly after trimming, so [gpu] doesn't match
        // [gpu.xenos].
        int begin = -1;
        end = lines.Count;
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith("["))
            {
                if (begin >= 0) { end = i; break; }
                if (line == "[" + section + "]") begin = i;
            }
        }
        return begin;
    }

    private static int FindKey(List<string> lines, string section, string key)
    {
        int end;
        int begin = FindSection(lines, section, out end);
        if (begin < 0) return -1;
        for (int i = begin + 1; i < end; i++)
        {
            string line = lines[i].Trim();
            // Key vsync matches "vsync = true" and "vsync=true" but not "vsync_rate = 1", since
            // the text after the key must start with =.
            if (line.StartsWith(key) && line.Substring(key.Length).TrimStart().StartsWith("=")) return i;
        }
        return -1;
    }

    private static string Get(List<string> lines, string section, string key)
    {
        int i = FindKey(lines, section, key);
        if (i < 0) return null;
        // Example: game_root = 'C:/G' # path gives C:/G; the comment is cut only at " #", and
        // outer quotes are stripped.
        string value = lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        int comment = value.IndexOf(" #");
        if (comment >= 0) value = value.Substring(0, comment).Trim();
        return value.Trim('\'', '"');
    }

    private static void Set(List<string> lines, string section, string key, string value)
    {
        int i = FindKey(lines, section, key);
        if (i >= 0)
        {
            string indent = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length);
            // An existing line keeps its indentation but loses any trailing comment.
            lines[i] = indent + key + " = " + value;
            return;
        }
        int end;
        int begin = FindSection(lines, section, out end);
        if (begin < 0)
        {
            // A missing section is appended at the end, after a blank line.
            lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + " = " + value);
        }
        else
        {
            string indent = lines[begin].Substring(0, lines[begin].Length - lines[begin].TrimStart().Length);
            // A new key goes right after its section header, with the header's indentation.
            lines.Insert(begin + 1, indent + key + " = " + value);
        }
    }

    private void Play()
    {
        // The options are saved first, so the game reads the current choices; a save error stops
        // the launch.
        string error = SaveOptions();
        if (error != null) { Log(error); return; }
        Launch("--play");
    }

    private void Launch(string args)
    {
        try
        {
            // The game starts in its own folder; a failure to start is logged, not thrown.
            Process.Start(new ProcessStartInfo(GameExe, args) { WorkingDirectory = Path.GetDirectoryName(GameExe) });
        }
        catch (Exception e) { Log("Couldn't start the game: " + e.Message); }
    }
}
