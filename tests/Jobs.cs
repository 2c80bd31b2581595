/*
 * Runs the launcher end to end through the Launcher helper and checks what it shows and leaves
 * behind. A test starts a fresh copy, waits for the console window or a message box, acts through
 * xdotool, then checks the exit, the health endpoint and launcher.log. Dispose kills every process
 * whose command line holds the copy's folder, so a failed test leaves nothing running for the next
 * one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One class, so the tests run one at a time: they share port 18273 and the display.
public class Jobs
{
    const string Health = "http://127.0.0.1:18273/health";
    /// <summary>
    /// Waits up to 20 s for a visible window whose title holds ten lowercase hex characters in
    /// brackets, and returns its id, or null if none appears.
    /// </summary>
    static string Console() => Launcher.Window(n => Regex.IsMatch(n, @"\[[0-9a-f]{10}\]"));

    // The launcher shows message, and ends once it is answered.
    static void ShowsAndEnds(Launcher r, string message)
    {
        // Dialog reads the box's text through the clipboard, Return takes the default button, and
        // Ended allows 10 s for the exit.
        Assert.True(Launcher.Dialog(message));
        Launcher.Answer("Return");
        Assert.True(r.Ended());
    }

    /// <summary>
    /// Only WebException counts as no answer, which covers a refused connection and error statuses;
    /// any other exception fails the test.
    /// </summary>
    static bool Answers(string url) { try { new WebClient().DownloadString(url); return true; } catch (WebException) { return false; } }

    [Fact]
    public void StartOpensConsole()
    {
        using (var r = new Launcher())
        {
            r.Start();
            Assert.NotNull(Console());
            // The health reply must carry the same version as the copied server.mjs.
            Assert.Contains("\"version\":\"0.2.3\"", new WebClient().DownloadString(Health));
            Assert.Contains("console opened", r.Log());
            // With no installed.tag, data is kept beside Radar.exe, so the Edge profile folder
            // appears under the copy's own data folder.
            Assert.True(Directory.Exists(Path.Combine(r.Dir, "data", "Edge")));
        }
    }

    [Fact]
    public void ClosingConsoleEndsLauncher()
    {
        using (var r = new Launcher())
        {
            r.Start();
            var console = Console();
            // A window closed before the launcher's 450 ms poll has seen it falls under the 45 s limit.
            Thread.Sleep(1000);
            // Ctrl+W is sent to the focused console, so the window closes the way a user would
            // close it.
            Launcher.X("windowfocus --sync " + console + " key ctrl+w");
            Assert.True(r.Ended());
            // The single token between the two entries is the start of the next log line.
            Assert.Matches("window closed\\s+\\S+ console closed", r.Log());
            Assert.False(Answers(Health));
        }
    }

    [Fact]
    public void ServiceExitEndsLauncher()
    {
        using (var r = new Launcher())
        {
            r.Start();
            Assert.NotNull(Console());
            // Matching the copy's own server.mjs path kills only this run's service.
            Launcher.Run("pkill", "-f " + Path.Combine(r.Dir, "server.mjs"));
            ShowsAndEnds(r, "本地服务已退出，请重新启动。");
        }
    }

    [Fact]
    public void NoEdgeFailsStart()
    {
        using (var r = new Launcher())
        {
            // Pointing XDG_DATA_HOME at the copy's folder leaves the launcher with no Edge to
            // find.
            r.Start("", r.Dir);
            ShowsAndEnds(r, "请先安装 Microsoft Edge，再打开本软件。");
            Assert.Contains("startup failed", r.Log());
        }
    }

    [Fact]
    public void PortTakenFailsStart()
    {
        var taken = new TcpListener(IPAddress.Loopback, 18273);
        taken.Start();
        // The finally sits inside the using, so the port is freed before Dispose, even when an
        // assertion fails.
        using (var r = new Launcher())
        try
        {
            r.Start();
            ShowsAndEnds(r, "本地服务未启动");
            Assert.Contains("startup failed", r.Log());
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void WrongServiceVersionFailsStart()
    {
        using (var r = new Launcher())
        {
            var server = Path.Combine(r.Dir, "server.mjs");
            // Turning 0.2.3 into 0.2.30 shows that the check is exact and does not accept a
            // matching prefix.
            File.WriteAllText(server, File.ReadAllText(server).Replace("0.2.3", "0.2.30"));
            r.Start();
            ShowsAndEnds(r, "本地服务版本不匹配。");
        }
    }

    [Fact]
    public void ConsoleNeverSeenEndsLauncherAfter45s()
    {
        using (var r = new Launcher())
        {
            // An Edge that opens no window.
            var edge = Path.Combine(r.Dir, "local", "Microsoft", "Edge", "Application");
            Directory.CreateDirectory(edge);
            // /bin/true exits at once and opens no window.
            File.Copy("/bin/true", Path.Combine(edge, "msedge.exe"));
            r.Start("", Path.Combine(r.Dir, "local"));
            // Still running at 40 s and gone within 15 s more places the exit between 40 and 55 s,
            // around the 45 s limit.
            Assert.False(r.Process.WaitForExit(40000));
            Assert.True(r.Process.WaitForExit(15000));
            Assert.Matches("window not detected\\s+\\S+ console closed", r.Log());
        }
    }

    [Fact]
    public void InstalledLogsUnderLocalAppDataAndEmptiesFullLog()
    {
        using (var r = new Launcher())
        {
            var data = Path.Combine(r.Dir, "local", "dravetix", "Radar", "data");
            Directory.CreateDirectory(data);
            // 65537 bytes is one over 64 KiB, and the exact match below proves the old content was
            // dropped before the new lines were written.
            File.WriteAllText(Path.Combine(data, "launcher.log"), new string('x', 65537));
            File.WriteAllText(Path.Combine(r.Dir, "installed.tag"), "");
            r.Start("", Path.Combine(r.Dir, "local"));
            ShowsAndEnds(r, "请先安装 Microsoft Edge");
            Assert.Matches("^\\S+ startup failed\\s+\\S+ console closed\\s*$", File.ReadAllText(Path.Combine(data, "launcher.log")));
            Assert.False(Directory.Exists(Path.Combine(r.Dir, "data")));
        }
    }

    [Fact]
    public void StartupSettingsDialogSetsAndClears()
    {
        using (var r = new Launcher())
        {
            r.Start("--startup-settings");
            ShowsAndEnds(r, "当前状态：已关闭");
            // Mono stores the value as XML, so it is compared in Login's HTML-encoded form.
            Assert.Contains(r.Login, File.ReadAllText(r.RunKey));
            r.Start("--startup-settings");
            Assert.True(Launcher.Dialog("当前状态：已开启"));
            // Tab moves off the default button, so this answer clears the value instead of setting
            // it.
            Launcher.Answer("Tab Return");
            Assert.True(r.Ended());
            Assert.DoesNotContain(r.Login, File.ReadAllText(r.RunKey));
        }
    }

    [Fact]
    public void StartupDisabledBySystemCountsAsOff()
    {
        using (var r = new Launcher())
        {
            r.SetValue("run", "string", r.Login);
            // First byte 3: switched off in Windows' startup settings.
            r.SetValue("explorer/startupapproved/run", "bytearray", Convert.ToBase64String(new byte[] { 3, 0, 0 }));
            r.Start("--startup-settings");
            Assert.True(Launcher.Dialog("当前状态：已关闭"));
            Launcher.Answer("Return");
            ShowsAndEnds(r, "启动项已登记");
        }
    }

    [Fact]
    public void TrayTogglesStartAtLogin()
    {
        using (var r = new Launcher())
        {
            // A Run value that points elsewhere counts as off, so the first click writes Login and
            // the second removes it.
            r.SetValue("run", "string", "other.exe --login");
            r.Start();
            Assert.NotNull(Console());
            Launcher.Tray(1);
            Assert.True(Launcher.Until(() => File.ReadAllText(r.RunKey).Contains(r.Login)));
            Launcher.Tray(1);
            Assert.True(Launcher.Until(() => !File.ReadAllText(r.RunKey).Contains("--login")));
        }
    }

    [Fact]
    public void TrayOpensDataFolder()
    {
        using (var r = new Launcher())
        {
            r.Start();
            Assert.NotNull(Console());
            Launcher.Tray(2);
            // Output is filled under its lock from the process's output thread, so it is read
            // under the same lock.
            Assert.True(Launcher.Until(() => { lock (r.Output) return r.Output.ToString().Contains("launcher.log"); }));
        }
    }

    [Fact]
    public void PreviewRunsApart()
    {
        using (var r = new Launcher())
        {
            r.Start("--preview");
            Assert.NotNull(Console());
            // The preview uses port 18274 and its own data-preview folder, so it can run beside a
            // normal copy.
            Assert.Contains("\"version\":\"0.2.3\"", new WebClient().DownloadString("http://127.0.0.1:18274/health"));
            Assert.Contains("console opened", r.Log("data-preview"));
            // Tray(-1) opens the menu without clicking, so the preview menu's three items are
            // counted.
            Assert.Equal(3, Launcher.Tray(-1));
        }
    }

    [Fact]
    public void TrayQuitAsksThenClosesAll()
    {
        using (var r = new Launcher())
        {
            r.Start();
            var console = Console();
            Launcher.Tray(3);
            Assert.True(Launcher.Dialog("现在退出控制台？"));
            Launcher.Answer("Tab Return");
            // Tab Return cancels, so after 2 s the launcher and its service must still be running.
            Assert.False(r.Process.WaitForExit(2000));
            Assert.True(Answers(Health));
            Launcher.Tray(3);
            ShowsAndEnds(r, "现在退出控制台？");
            // Once the console is gone, getwindowname prints nothing on stdout, and that is what
            // Run returns.
            Assert.True(Launcher.Until(() => Launcher.X("getwindowname " + console) == "", 5));
            Assert.False(Answers(Health));
        }
    }

    [Fact]
    public void TrayBringsConsoleForward()
    {
        using (var r = new Launcher())
        {
            r.Start();
            var console = Console();
            // Focusing the panel first makes sure the console does not already have focus before
            // the tray click.
            Launcher.X("windowfocus --sync " + Launcher.X("search --name ^panel$"));
            Launcher.Tray(0);
            Assert.True(Launcher.Until(() => Launcher.X("getwindowfocus") == console));
        }
    }
}
