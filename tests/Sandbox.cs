/*
 * Sets up the test environment once per run. It creates a temporary root for settings and workshop
 * logs, picks a free loopback port, and starts a python3 process that runs stubs/supabase.py on
 * that port; the app finds it through SUPABASE_URL. The process's output is collected line by line
 * into Output, and tests read it with Next, for example to find mailed login links. Test
 * parallelization is turned off because every test shares this one backend, folder and static
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 테스트 환경: 임시 설정/로그 폴더, 이 컴퓨터에서 도는 Supabase stand-in (stubs/supabase.py)
static class Sandbox
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "ow-club-uploader-tests-" + Guid.NewGuid().ToString("N"));
    static readonly int Port;
    static readonly BlockingCollection<string> Output = new BlockingCollection<string>();
    static Process backend;

    static Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        TrayApp.LogDir = Path.Combine(Root, "Workshop");
        Directory.CreateDirectory(TrayApp.LogDir);
        // Binding to port 0 lets the OS pick a free port. The port is read and then released for
        // the backend to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SUPABASE_URL", "http://127.0.0.1:" + Port);
        // Stops WinForms from installing its synchronization context when a control is created, so
        // awaits in tests resume on pool threads and not on a UI thread with no message loop.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    // 정적 생성자 밖에서 시작한다: 출력을 받는 스레드가 Sandbox 의 초기화를 기다리지 않도록
    public static void Init()
    {
        // The lock ensures that test class constructors start only one backend.
        lock (Output)
            if (backend == null) StartBackend();
    }

    public static void StartBackend()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "supabase.py"))) dir = Path.GetDirectoryName(dir);
        backend = Process.Start(new ProcessStartInfo("python3", "-u stubs/supabase.py " + Port)
        {
            WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true,
        });
        backend.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Add(e.Data); };
        backend.BeginOutputReadLine();
        // Blocks until the process prints its ready line, so the first requests do not race its
        // startup.
        Next("Supabase stand-in");
    }

    public static void StopBackend()
    {
        backend.Kill();
        backend.WaitForExit();
    }

    // stand-in 이 출력한 줄 가운데 prefix 로 시작하는 다음 줄
    public static string Next(string prefix)
    {
        string line;
        // Lines that do not start with the prefix are dropped. A 10-second wait with no line
        // leaves line null and fails the assertion.
        while (!Output.TryTake(out line, TimeSpan.FromSeconds(10)) || !line.StartsWith(prefix))
            Assert.NotNull(line);
        return line;
    }

    // 받은 메일(stand-in 이 출력한 줄)의 로그인 링크를 브라우저처럼 연다
    public static async Task OpenMailedLink(string email)
    {
        var line = await Task.Run(() => Next("mail to " + email + ": "));
        using (var http = new HttpClient())
            await http.GetAsync(line.Substring(line.IndexOf("http")));
    }

    // 워크샵 폴더를 비우고 로그를 쓴다
    public static void Logs(params (string name, string text, Encoding encoding)[] logs)
    {
        foreach (var file in Directory.GetFiles(TrayApp.LogDir)) File.Delete(file);
        foreach (var log in logs) File.WriteAllText(Path.Combine(TrayApp.LogDir, log.name), log.text, log.encoding);
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about 10 seconds, then checks once more so that a
        // timeout fails the test.
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
