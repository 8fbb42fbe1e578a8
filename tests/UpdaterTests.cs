/*
 * Runs the built updater under Mono from a fresh copy of its folder and checks what it downloads,
 * writes and restarts. Each test publishes a version list and gzipped files into the in-memory
 * `files` map, which `Serve` hands out to the updater over loopback HTTP while recording every
 * requested path. `Start` copies the build into the per-test temporary directory and rewrites the
 * config's server list. The tests then judge the outcome from the files left in the copy, the
 * recorded request paths and the process state. `Dispose` kills leftover processes, stops the
 * listener and deletes the directory.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace WorkDiaryMatePatcher.Tests;

// Starts the built updater under Mono as Work Diary Mate does, from a fresh copy of its folder,
// against an update server that the test runs on 127.0.0.1.
public sealed class UpdaterTests : IDisposable
{
    const string List = "/NDWDVersions/NDWDVersion.html";
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    /// <summary>
    /// The code the updater expects as its first argument: year times month times day times three,
    /// so it changes every day and is fixed once per test run.
    /// </summary>
    static readonly string Code = (DateTime.Now.Year * DateTime.Now.Month * DateTime.Now.Day * 3).ToString();

    readonly string dir = Directory.CreateTempSubdirectory("wdm").FullName;
    readonly HttpListener listener = new();
    readonly string server = "http://127.0.0.1:" + FreePort();
    /// <summary>
    /// A second free port that nothing listens on, so connections to this server are refused.
    /// </summary>
    readonly string deadServer = "http://127.0.0.1:" + FreePort();
    /// <summary>
    /// Maps absolute request paths to response bodies; any path missing from it gets a 404.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new();
    readonly List<string> requests = new();
    readonly List<Process> started = new();

    public UpdaterTests()
    {
        listener.Prefixes.Add(server + "/");
        listener.Start();
        _ = Serve();
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped at once so
        // the port can be reused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // `listener.Stop` in `Dispose` makes the pending `GetContextAsync` throw, which ends
            // this loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            string path = context.Request.Url!.AbsolutePath;
            lock (requests) requests.Add(path);
            if (files.TryGetValue(path, out byte[]? body)) context.Response.OutputStream.Write(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    string[] Requests() { lock (requests) return requests.ToArray(); }

    /// <summary>
    /// One line per version in the form "version,file,file…"; a trailing empty argument leaves a
    /// trailing newline.
    /// </summary>
    void Versions(params string[] lines) => files[List] = Encoding.UTF8.GetBytes(string.Join("\n", lines));

    void Gz(string name, string text)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes(text));
        files["/NDWDVersions/" + name] = packed.ToArray();
    }

    // Copies the program and the Work Diary Mate stand-in to dir/app, points the setting at servers, starts it.
    Process Start(string app, string servers, params string[] args)
    {
        app = Path.Combine(dir, app);
        Directory.CreateDirectory(app);
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        File.Copy(Path.Combine(Root, "stubs/workDiaryMate.exe"), Path.Combine(app, "workDiaryMate.exe"));
        string config = Path.Combine(app, "WorkDiaryMatePatcher.exe.config");
        // The config ships with a fixed comma-separated server list; replacing it makes the
        // updater try the given servers in order.
        File.WriteAllText(config, File.ReadAllText(config).Replace("https://updates.example,https://dr.updates.example", servers));
        var info = new ProcessStartInfo("mono") { WorkingDirectory = app };
        info.ArgumentList.Add("WorkDiaryMatePatcher.exe");
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // `MONO_IOMAP=all` lets Mono resolve Windows-style paths and backslashes on a
        // case-sensitive file system.
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["LC_ALL"] = "de_DE.UTF-8"; // a comma as decimal separator
        Process process = Process.Start(info)!;
        started.Add(process);
        return process;
    }

    string? Restarted(string app)
    {
        string file = Path.Combine(dir, app, "started.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    // Waits for the version list to be fetched, then long enough for the updater to act on it.
    void AfterList(int count = 1)
    {
        // Polls every 100 ms for up to 30 seconds until the list has been requested `count` times.
        for (int i = 0; i < 300 && Requests().Count(r => r == List) < count; i++) Thread.Sleep(100);
        Assert.Equal(count, Requests().Count(r => r == List));
        Thread.Sleep(4000);
    }

    [Fact]
    public void UpdatesToTheNewestFromTheNextServer()
    {
        Versions("1.0,1.0/a.txt.gz", "1.1,1.1/a.txt.gz", "1.2,1.2/a.txt.gz,1.2/b.txt.gz", "");
        // The second server fails on 1.2 after installing 1.1: the third one installs all again.
        files["/partial" + List] = Encoding.UTF8.GetBytes("1.1,1.1/a.txt.gz\n1.2,1.2/a.txt.gz");
        Gz("1.0/a.txt.gz", "a 1.0");
        Gz("1.1/a.txt.gz", "a 1.1");
        files["/partial/NDWDVersions/1.1/a.txt.gz"] = files["/NDWDVersions/1.1/a.txt.gz"];
        Gz("1.2/a.txt.gz", "a 1.2");
        Gz("1.2/b.txt.gz", "b 1.2");
        Process updater = Start("app", deadServer + "," + server + "/partial," + server, Code, "1.0");

        Assert.True(updater.WaitForExit(60000));
        string app = Path.Combine(dir, "app");
        Assert.Equal("a 1.2", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("b 1.2", File.ReadAllText(Path.Combine(app, "b.txt")));
        Assert.Empty(Directory.GetFiles(app, "*.gz"));
        // The updater is started at 1.0, so only versions newer than 1.0 should be fetched.
        Assert.DoesNotContain("/NDWDVersions/1.0/a.txt.gz", Requests());
        // The updater runs under the German locale, so the version appears as "1,2".
        Assert.Equal("Work Diary Mate has been upgraded to version 1,2", Restarted("app"));
    }

    [Fact]
    public void WrongArgumentCountOrCodeReachesNoServer()
    {
        Versions("1.1,1.1/a.txt.gz");
        // Three arguments without the restart flag count as a wrong argument count, and "3" is
        // never today's code.
        Process count = Start("count", server, Code, "1.0", "1.1");
        Process code = Start("code", server, "3", "1.0");

        // The message waits for OK; under Mono the updater now and then exits (code 0) without it.
        Thread.Sleep(8000);
        Assert.True(!count.HasExited || count.ExitCode == 0);
        Assert.True(!code.HasExited || code.ExitCode == 0);
        Assert.Empty(Requests());
    }

    [Fact]
    public void LastServerDownOrBrokenListStartsNothing()
    {
        // "one point one" is not a number, so the list cannot be parsed.
        Versions("one point one,1.1/a.txt.gz");
        Process down = Start("down", deadServer, Code, "1.0");
        Process broken = Start("broken", server, Code, "1.0");

        AfterList();
        Assert.False(down.HasExited);
        Assert.False(broken.HasExited);
        Assert.Null(Restarted("down"));
        Assert.Null(Restarted("broken"));
    }

    [Fact]
    public void FileNameLeavingTheFolderIsRefused()
    {
        // Once the backslash is mapped, "1.1/..\\evil.txt.gz" resolves one folder up, to the path
        // published on the next line. The test checks that it is never requested.
        Versions("1.1,1.1/..\\evil.txt.gz");
        Gz("evil.txt.gz", "evil");
        Process updater = Start("app", server, Code, "1.0");

        AfterList();
        Assert.False(updater.HasExited);
        Assert.Equal(new[] { List }, Requests());
        // The temporary directory must hold nothing but the app copy, so nothing was written
        // outside it.
        Assert.Equal(new[] { Path.Combine(dir, "app") }, Directory.GetFileSystemEntries(dir));
        Assert.Null(Restarted("app"));
    }

    [Fact]
    public void TargetVersionWithRestartFlagStopsThereAndStartsNothing()
    {
        Versions("1.0,1.0/a.txt.gz", "1.1,1.1/a.txt.gz", "1.2,1.2/b.txt.gz");
        Gz("1.1/a.txt.gz", "a 1.1");
        Gz("1.2/b.txt.gz", "b 1.2");
        // The fourth argument, "true", makes the updater stop at the target version 1.1 and start
        // nothing afterwards.
        Process updater = Start("app", server, Code, "1.0", "1.1", "true");

        Assert.True(updater.WaitForExit(60000));
        Assert.Equal("a 1.1", File.ReadAllText(Path.Combine(dir, "app", "a.txt")));
        Assert.DoesNotContain("/NDWDVersions/1.2/b.txt.gz", Requests());
        Assert.Null(Restarted("app"));
    }

    [Fact]
    public void NoUpdatesThenExitButtonCloses()
    {
        Versions("1.1,1.1/a.txt.gz", "1.2,1.2/a.txt.gz");
        Process updater = Start("app", server, Code, "1.2");

        AfterList();
        Assert.Equal(new[] { List }, Requests());
        Assert.Null(Restarted("app"));
        // Focuses the updater window and sends Tab, then Space, to press the exit button.
        Process.Start("xdotool", ["search", "--name", "Work Diary Mate Updater", "windowfocus", "--sync", "key", "Tab", "space"])!.WaitForExit();
        Assert.True(updater.WaitForExit(10000));
        Assert.Equal(0, updater.ExitCode);
    }

    public void Dispose()
    {
        // Updaters that are still waiting, for example on a message box, are killed so they do not
        // outlive the test.
        foreach (Process process in started.Where(p => !p.HasExited)) process.Kill();
        listener.Stop();
        Directory.Delete(dir, true);
    }
}
