using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// The real form, made in a temp folder laid out as stubs/start lays out the stand-in host: the
// folder stands for Program Files and is the working folder, data/ holds winget, bin/ on PATH holds
// powershell.exe, and source/ is the stand-in source repo that git reaches instead of the setup's
// repo address. The form's private members are reached by reflection.
internal sealed class Host : IDisposable
{
    public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly Type Type = Assembly.Load("Setup").GetType("Setup");
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Root;
    public readonly Form Form;

    public Host(bool winget = true)
    {
        Root = Path.Combine(Dir, "game");
        Directory.CreateDirectory(Root);
        Directory.SetCurrentDirectory(Dir);
        Sh("mkdir -p bin data/Microsoft/WindowsApps && ln -s '" + Top + "/stubs/powershell.exe' bin/" +
            (winget ? " && ln -s '" + Top + "/stubs/winget' data/Microsoft/WindowsApps/winget.exe" : "") +
            " && cp -r '" + Top + "/stubs/repo' source && cd source && git init -q && git add -A && " +
            "git -c user.name=t -c user.email=t@localhost commit -qm source");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir + "/data");
        Environment.SetEnvironmentVariable("ProgramFiles", Dir);
        Environment.SetEnvironmentVariable("PATH", Dir + "/bin:" + SystemPath);
        Environment.SetEnvironmentVariable("GIT_CONFIG_COUNT", "1");
        Environment.SetEnvironmentVariable("GIT_CONFIG_KEY_0", "url." + Dir + "/source.insteadOf");
        Environment.SetEnvironmentVariable("GIT_CONFIG_VALUE_0", (string)Static("RepoUrl"));
        Form = (Form)Activator.CreateInstance(Type, true);
        Form.Show();
        Call("SetRoot", Root);
    }

    public static object Static(string name)
    {
        return Type.GetField(name, All).GetValue(null);
    }

    public static object CallStatic(string name, params object[] args)
    {
        return Type.GetMethod(name, All).Invoke(null, args);
    }

    // Calls a static reader of a file on a file with the given bytes.
    public static object OnFile(string name, byte[] content)
    {
        string f = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(f, content);
            return CallStatic(name, f);
        }
        finally { File.Delete(f); }
    }

    public object Call(string name, params object[] args)
    {
        return Type.GetMethod(name, All).Invoke(Form, args);
    }

    public T Get<T>(string name)
    {
        FieldInfo f = Type.GetField(name, All);
        return (T)(f != null ? f.GetValue(Form) : Type.GetProperty(name, All).GetValue(Form));
    }

    public void Set(string name, object value)
    {
        Type.GetField(name, All).SetValue(Form, value);
    }

    public string Text(string control)
    {
        return Get<Control>(control).Text;
    }

    public bool Enabled(string control)
    {
        return Get<Control>(control).Enabled;
    }

    public string[] Dlc
    {
        get { return Get<ListBox>("dlcList").Items.Cast<string>().ToArray(); }
    }

    // Starts a step as its button does, runs the window's messages until the step is over, and
    // returns what the step logged.
    public string Step(string job)
    {
        int from = Get<TextBox>("log").TextLength;
        Call("Start", Delegate.CreateDelegate(typeof(Func<bool>), Form, Type.GetMethod(job, All)));
        while (Get<bool>("busy"))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return Text("log").Substring(from);
    }

    // Answers the next window that opens over the form, such as a message box, with an action
    // taken from inside its own message loop.
    public void Answer(Action<Form> action)
    {
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += delegate
        {
            Form other = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
            if (other == null) return;
            t.Stop();
            action(other);
        };
        t.Start();
    }

    public static void Click(Form dialog, string button)
    {
        ((Button)Find(dialog, c => c is Button && c.Text.Replace("&", "") == button)).PerformClick();
    }

    public static Control Find(Control parent, Func<Control, bool> match)
    {
        foreach (Control c in parent.Controls)
        {
            Control found = match(c) ? c : Find(c, match);
            if (found != null) return found;
        }
        return null;
    }

    public void Sh(string command)
    {
        ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"(" + command.Replace("\"", "\\\"") + ") 2>&1\"")
        {
            UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardOutput = true
        };
        using (Process p = Process.Start(info))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(command + ": " + output);
        }
    }

    // A package header of 1400 bytes: magic, type value at 0x344, title id at 0x360 and the
    // UTF-16BE name at 0x411.
    public static byte[] Package(string magic, uint title, uint type, string name)
    {
        byte[] b = new byte[1400];
        Encoding.ASCII.GetBytes(magic).CopyTo(b, 0);
        BitConverter.GetBytes(type).Reverse().ToArray().CopyTo(b, 0x344);
        BitConverter.GetBytes(title).Reverse().ToArray().CopyTo(b, 0x360);
        Encoding.BigEndianUnicode.GetBytes(name).CopyTo(b, 0x411);
        return b;
    }

    public void Dispose()
    {
        Form.Dispose();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Sh("rm -rf '" + Dir + "'");
    }
}
