/*
 * Runs a tray launcher that starts a bundled Node server on a loopback port. It waits for the
 * server to print its URL and report the expected version on /health, then opens an Edge app
 * window pointed at it. A random tag in the page URL lets the launcher recognise that window by
 * title and by its msedge process. A 450 ms timer watches the window and the server, and losing
 * either ends everything through Quit. Main keeps one instance per session with a named mutex and
 * lets later launches raise the window through a named event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

class Radar : ApplicationContext
{
    const string Name = "二维激光雷达教具";
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Key = "DravetixRadar";
    /// <summary>
    /// Ten hex characters of a fresh GUID, new on each run, so windows left by another instance
    /// never match.
    /// </summary>
    readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
    static int port = 18273;
    static string root = AppDomain.CurrentDomain.BaseDirectory;
    static string exe = Application.ExecutablePath;
    /// <summary>
    /// Chosen once at type load: an installed.tag file beside the executable sends data to per-user
    /// local app data, otherwise it stays beside the executable. Main may replace it for preview
    /// before the constructor or Log reads it.
    /// </summary>
    static string data = File.Exists(Path.Combine(root, "installed.tag"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dravetix", "Radar", "data")
        : Path.Combine(root, "data");
    NotifyIcon icon;
    ToolStripMenuItem auto;
    System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
    Process server;
    /// <summary>
    /// closing makes Quit run once and silences ticks; opening blocks re-entry into Open while it
    /// waits or shows a message box; seen records that the window has been found at least once.
    /// </summary>
    bool closing, opening, seen;
    DateTime lastSeen;
    /// <summary>
    /// Last matched window, reused by FindWindow while it still passes MyWindow.
    /// </summary>
    IntPtr hwnd;
    EventWaitHandle wake;
    static string Url => "http://127.0.0.1:" + port;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr arg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr h, StringBuilder text, int cap);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr a, IntPtr b);
    delegate bool EnumProc(IntPtr h, IntPtr arg);

    /// <summary>
    /// Accepts a handle only if it is visible, its title holds the tag in square brackets and its
    /// process is named msedge; a process that vanishes between the lookups counts as no match.
    /// </summary>
    bool MyWindow(IntPtr h)
    {
        if (h == IntPtr.Zero || !IsWindowVisible(h)) return false;
        var title = new StringBuilder(300);
        GetWindowText(h, title, title.Capacity);
        if (!title.ToString().Contains("[" + tag + "]")) return false;
        int pid; GetWindowThreadProcessId(h, out pid);
        try { using (var p = Process.GetProcessById(pid)) return p.ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    /// <summary>
    /// Tries the cached handle first, then enumerates top-level windows and stops at the first
    /// match; the result, possibly zero, replaces the cache.
    /// </summary>
    IntPtr FindWindow()
    {
        if (MyWindow(hwnd)) return hwnd;
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate(IntPtr h, IntPtr a) { if (!MyWindow(h)) return true; found = h; return false; }, IntPtr.Zero);
        return hwnd = found;
    }
    /// <summary>
    /// Wraps in double quotes so paths with spaces stay one argument.
    /// </summary>
    static string Q(string x) { return "\"" + x + "\""; }
    /// <summary>
    /// The exact Run value this copy writes; comparing against it tells whether autostart points at
    /// this executable.
    /// </summary>
    static string command { get { return Q(exe) + " --login"; } }
    /// <summary>
    /// Returns null when the key or value is missing or the value is not a string.
    /// </summary>
    static string Startup()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(Run))
            return k == null ? null : k.GetValue(Key) as string;
    }
    /// <summary>
    /// Writes or removes the value, then reads it back and throws when the stored state differs
    /// from the request. Disabling deletes only a value pointing at this executable; one pointing
    /// elsewhere stays and still passes the check.
    /// </summary>
    static void SetStartup(bool enable)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Run))
        {
            if (enable) k.SetValue(Key, command);
            else if (Startup() == command) k.DeleteValue(Key, false);
        }
        if ((Startup() == command) != enable) throw new IOException("登录启动设置保存失败。");
        // Registration worked but Windows has the entry switched off, so the user is told where to
        // enable it.
        if (enable && SystemDisabled()) MessageBox.Show("启动项已登记；请在 Windows 设置 → 应用 → 启动中启用雷达。", Name);
    }
    /// <summary>
    /// Used by --startup-settings: Yes or No applies, Cancel changes nothing, and errors are shown,
    /// not thrown.
    /// </summary>
    static void StartupDialog()
    {
        try
        {
            var state = Startup() == command && !SystemDisabled() ? "已开启" : "已关闭";
            var r = MessageBox.Show("当前状态：" + state + "。\nWindows 登录后自动打开雷达控制台？\n是：开启\u3000否：关闭\u3000取消：保持原设置", Name, MessageBoxButtons.YesNoCancel);
            if (r != DialogResult.Cancel) SetStartup(r == DialogResult.Yes);
        }
        catch (Exception e) { MessageBox.Show(e.Message, Name); }
    }
    /// <summary>
    /// A first byte of 3 or 7 in the Explorer approval value is treated as disabled; a missing key,
    /// value or empty array counts as enabled.
    /// </summary>
    static bool SystemDisabled()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))
        {
            var b = k == null ? null : k.GetValue(Key) as byte[];
            return b != null && b.Length > 0 && (b[0] == 3 || b[0] == 7);
        }
    }
    /// <summary>
    /// Ensures the data folder exists, builds the tray menu, starts the poll timer and queues the
    /// first Open for the first idle, so it runs inside Application.Run.
    /// </summary>
    public Radar(EventWaitHandle w, bool silent)
    {
        wake = w;
        Directory.CreateDirectory(data);
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开雷达控制台", null, (s, e) => Open());
        auto = new ToolStripMenuItem("登录后自动启动");
        // The autostart item appears only on the default port, so preview instances never register
        // themselves.
        if (port == 18273) menu.Items.Add(auto);
        // Refreshed on every menu open because the registry can change outside the program; a
        // registry error disables the item.
        menu.Opening += delegate
        {
            try
            {
                var cmd = Startup();
                var disabled = cmd == command && SystemDisabled();
                auto.Enabled = true;
                auto.Checked = cmd == command && !disabled;
                auto.Text = disabled ? "自启已被系统禁用（点此移除注册）" : cmd == null ? "登录后自动启动" : cmd != command ? "登录启动项指向其他位置（点此修复）" : "登录后自动启动";
            }
            catch { auto.Enabled = false; }
        };
        auto.Click += delegate
        {
            // Registers when the value does not match this executable, which also rewrites a
            // foreign path; otherwise removes it.
            try { SetStartup(Startup() != command); }
            catch (Exception e) { MessageBox.Show(e.Message, Name); }
        };
        menu.Items.Add("打开数据目录", null, (s, e) => Process.Start("explorer.exe", Q(data)));
        menu.Items.Add("完全退出", null, delegate
        {
            // Confirmation is asked only while the console window exists.
            if (FindWindow() != IntPtr.Zero && MessageBox.Show("请先停止扫描并断开雷达。现在退出控制台？", Name,
                MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            Quit();
        });
        icon = new NotifyIcon
        {
            Text = Name,
            Icon = Icon.ExtractAssociatedIcon(exe),
            ContextMenuStrip = menu,
            Visible = true,
        };
        icon.DoubleClick += (s, e) => Open();
        poll.Interval = 450;
        // Each tick first honours a wake request from a second launch, then checks the window and
        // the server.
        poll.Tick += delegate
        {
            if (closing || opening) return;
            if (wake.WaitOne(0)) Open();
            if (closing) return;
            if (server != null)
            {
                // Before the window has ever appeared it gets 45 s from the lastSeen set in Open;
                // once seen, 3 s without it counts as closed. Found at 10.0 s then gone: the first
                // tick after 13.0 s quits.
                if (FindWindow() != IntPtr.Zero) { seen = true; lastSeen = DateTime.UtcNow; }
                else if ((DateTime.UtcNow - lastSeen).TotalSeconds > (seen ? 3 : 45))
                { Log(seen ? "window closed" : "window not detected"); Quit(); return; }
            }
            if (server != null && server.HasExited)
            {
                Log("service stopped");
                // Ticks keep arriving while the box is open, and each would show it again.
                poll.Stop();
                MessageBox.Show("本地服务已退出，请重新启动。", Name);
                Quit();
            }
        };
        poll.Start();
        EventHandler start = null;
        start = delegate { Application.Idle -= start; Open(); };
        Application.Idle += start;
    }
    /// <summary>
    /// With a server running it only restores and focuses the window. Otherwise it finds Edge in
    /// either Program Files folder or local app data, starts node with this process id as owner,
    /// and waits up to 4.5 s for a stdout line containing the URL.
    /// </summary>
    void Open()
    {
        if (closing || opening) return;
        opening = true;
        try
        {
            if (server != null)
            {
                var existing = FindWindow();
                if (existing != IntPtr.Zero)
                {
                    // 9 is SW_RESTORE; a minimised window is restored before being brought
                    // forward.
                    if (IsIconic(existing)) ShowWindowAsync(existing, 9);
                    SetForegroundWindow(existing);
                }
                return;
            }
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var edge = new[] { pf86, pf, local }
                .Select(x => Path.Combine(x, @"Microsoft\Edge\Application\msedge.exe"))
                .FirstOrDefault(File.Exists);
            if (edge == null) throw new IOException("请先安装 Microsoft Edge，再打开本软件。");
            var ready = new ManualResetEventSlim();
            server = Spawn(Path.Combine(root, @"runtime\node.exe"),
                Q(Path.Combine(root, "server.mjs")) + " --port " + port + " --owner " +
                Process.GetCurrentProcess().Id, true);
            // Output handlers run on pool threads; the event lets the UI thread block until the
            // URL appears.
            server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(Url)) ready.Set(); };
            // Stderr is read and dropped so the child never stalls on a full pipe.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            if (!ready.Wait(4500) || server.HasExited)
                throw new IOException("本地服务未启动，请检查 18273 端口占用、运行目录和安全软件后重试。");
            using (var wc = new WebClient())
            {
                // No proxy, so the loopback request goes straight to the local server.
                wc.Proxy = null;
                // A plain substring test on the JSON body; only version 0.2.3 passes.
                if (!wc.DownloadString(Url + "/health").Contains("\"version\":\"0.2.3\""))
                    throw new IOException("本地服务版本不匹配。");
            }
            // Edge gets its own profile under data and the tag in the query; its process handle is
            // released at once and the window is tracked by title.
            Spawn(edge,
                "--start-fullscreen --no-first-run --no-default-browser-check --disable-background-mode --disable-sync " +
                "--disable-features=msEdgeFirstRunExperience,msEdgeStartupBoost --user-data-dir=" + Q(Path.Combine(data, "Edge")) +
                " --app=" + Url + "/?window=" + tag, false).Dispose();
            lastSeen = DateTime.UtcNow;
            Log("console opened");
        }
        catch (Exception e)
        {
            // Any failure shows the message and shuts down, which also kills a server already
            // started.
            Log("startup failed");
            MessageBox.Show(e.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            Quit();
        }
        finally { opening = false; }
    }
    /// <summary>
    /// Runs once; sends WM_CLOSE (0x0010) to the window, kills the server waiting up to 2 s,
    /// removes the tray icon and ends the message loop. The window and server steps swallow errors
    /// so shutdown still reaches ExitThread.
    /// </summary>
    void Quit()
    {
        if (closing) return;
        closing = true;
        poll.Stop();
        try { var h = FindWindow(); if (h != IntPtr.Zero) PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero); } catch { }
        try { if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(2000); } } catch { }
        Log("console closed");
        icon.Visible = false;
        icon.Dispose();
        ExitThread();
    }
    /// <summary>
    /// Once the file exceeds 64 KiB it is emptied before the next line; write errors are ignored.
    /// </summary>
    static void Log(string msg)
    {
        try
        {
            var log = Path.Combine(data, "launcher.log");
            if (File.Exists(log) && new FileInfo(log).Length > 65536) File.WriteAllText(log, "");
            File.AppendAllText(log, DateTime.Now.ToString("s") + " " + msg + Environment.NewLine);
        }
        catch { }
    }
    /// <summary>
    /// Starts without shell or console window in the executable's folder; with pipe set, both
    /// streams are redirected and the caller must read them.
    /// </summary>
    static Process Spawn(string file, string args, bool pipe)
    {
        var p = new Process();
        p.StartInfo = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root,
            RedirectStandardOutput = pipe,
            RedirectStandardError = pipe,
        };
        p.Start();
        return p;
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Preview uses port 18274, its own data folder and its own mutex and event names, so it
        // can run beside the normal console.
        var preview = args.Contains("--preview");
        if (preview)
        {
            port = 18274;
            data = Path.Combine(root, "data-preview");
        }
        // Settings mode returns before the mutex, so it works while a console is open.
        if (args.Contains("--startup-settings")) { StartupDialog(); return; }
        bool created;
        using (var one = new Mutex(true, @"Local\dravetix.Radar.Console" + (preview ? ".Preview" : ""), out created))
        using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\dravetix.Radar.Show" + (preview ? ".Preview" : "")))
        {
            // Another console owns the mutex: a normal launch signals it to raise its window, a
            // --login launch exits without signalling.
            if (!created)
            {
                if (!args.Contains("--login")) show.Set();
                return;
            }
            Application.EnableVisualStyles();
            // ReleaseMutex runs on the thread that acquired the mutex, which the call requires.
            try { Application.Run(new Radar(show, args.Contains("--login"))); }
            catch (Exception e) { MessageBox.Show(e.Message, Name); }
            finally { one.ReleaseMutex(); }
        }
    }
}
