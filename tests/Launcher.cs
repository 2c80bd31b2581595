using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built Radar.exe as the start command does, from its own copy of the output folder and
// with its own HOME (Mono keeps the registry there); xdotool answers its dialogs and clicks the tray.
sealed class Launcher : IDisposable
{
    public const string Name = "二维激光雷达教具";
    static readonly string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48");
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "radar-" + Guid.NewGuid().ToString("N"));
    public readonly StringBuilder Output = new StringBuilder();
    public Process Process;
    public string Exe => Path.Combine(Dir, "Radar.exe");
    public string Home => Path.Combine(Dir, "home");
    public string RunKey => Key("run");
    // The Run value that starts this copy at login, as Mono's registry file holds it.
    public string Login => WebUtility.HtmlEncode("\"" + Exe + "\" --login");

    string Key(string path) => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion", path, "values.xml");

    // Writes the launcher's value (named by its Key) into Mono's file for the registry key at path.
    public void SetValue(string path, string type, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Key(path)));
        File.WriteAllText(Key(path), "<values><value name=\"DravetixRadar\" type=\"" + type + "\">" + value + "</value></values>");
    }

    public Launcher()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "runtime"));
        foreach (var f in new[] { "Radar.exe", "libuser32.so", "server.mjs", "runtime/node.exe" })
            File.Copy(Path.Combine(Built, f), Path.Combine(Dir, f));
    }

    public void Start(string args = "", string localAppData = null)
    {
        var i = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        i.EnvironmentVariables["HOME"] = Home;
        if (localAppData != null) i.EnvironmentVariables["XDG_DATA_HOME"] = localAppData;
        Process = Process.Start(i);
        Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
    }

    public string Log(string data = "data")
    {
        var log = Path.Combine(Dir, data, "launcher.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    public bool Ended() => Process.WaitForExit(10000);

    public void Dispose()
    {
        // The launcher, its service and Chromium all carry Dir in their command lines.
        Run("pkill", "-f " + Dir);
        Until(() => Run("pgrep", "-f " + Dir) == "");
        Directory.Delete(Dir, true);
    }

    public static bool Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
            if (done()) return true;
        return false;
    }

    public static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    public static string X(string args) => Run("xdotool", args);

    static string[] Visible() => X("search --onlyvisible --name \"\"").Split('\n');

    // xdotool's --name matches no Chinese title, so each window's name is compared here.
    public static string Window(Func<string, bool> name)
    {
        string found = null;
        Until(() => (found = Visible().FirstOrDefault(w => w != "" && name(X("getwindowname " + w)))) != null);
        return found;
    }

    static string dialog;

    // Waits for a message box whose text holds text: Mono's message box copies its text to the clipboard on Ctrl+C.
    public static bool Dialog(string text) =>
        Until(() => (dialog = Window(n => n == Name)) != null && X("windowfocus --sync " + dialog + " key ctrl+c") == ""
            && Run("xclip", "-o -selection clipboard").Contains(text));

    // Answers the message box with keys (Return takes its default button, Tab moves on) and waits for it to close.
    public static void Answer(string keys)
    {
        X("key " + keys);
        Until(() => !Visible().Contains(dialog));
    }

    // Right-clicks the icon at the right end of trayer's panel, then the menu's item at index item (24 px each);
    // returns how many items the menu holds.
    public static int Tray(int item)
    {
        var before = Visible();
        var panel = Geometry(X("search --name ^panel$"));
        X("mousemove " + (panel[0] + panel[2] - 12) + " " + (panel[1] + panel[3] / 2) + " click 3");
        int[] menu = null;
        Assert.True(Until(() => (menu = Visible().Except(before).Select(Geometry).FirstOrDefault()) != null));
        if (item >= 0) X("mousemove " + (menu[0] + 40) + " " + (menu[1] + 2 + 24 * item + 12) + " click 1");
        return menu[3] / 24;
    }

    static int[] Geometry(string w) =>
        X("getwindowgeometry --shell " + w).Split('\n').Skip(1).Take(4).Select(l => int.Parse(l.Split('=')[1])).ToArray();
}
