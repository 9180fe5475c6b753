/*
 * Shared test plumbing: a loopback HTTP server that records every request, a log tap, a fresh
 * working directory and a polling wait. Parallel runs are disabled because the tests share
 * config.json, the working directory and the installed service.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // config.json, cwd และ service ใช้ร่วมกัน

namespace SyneDor.Tests;

/// <summary>HTTP server บน 127.0.0.1 แทน backend / hub — จดทุก request ที่เข้ามา</summary>
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly ConcurrentQueue<(string Path, string? Auth, string Body)> Seen = new();
    public string Url { get; }

    public TestServer(Func<Uri, (int Code, byte[] Body)> answer)
    {
        // Binding port 0 lets the OS pick a free port, which is released and then reused for the
        // HttpListener prefix.
        var tcp = new TcpListener(IPAddress.Loopback, 0); tcp.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}"; tcp.Stop();
        _listener.Prefixes.Add(Url + "/"); _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // The request is recorded before the answer is written, so any client that got a
                // response has already been seen.
                using (var r = new StreamReader(ctx.Request.InputStream)) Seen.Enqueue((ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Authorization"], r.ReadToEnd()));
                var (code, body) = answer(ctx.Request.Url);
                ctx.Response.StatusCode = code;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    public static (int, byte[]) Json(int code, string json) => (code, Encoding.UTF8.GetBytes(json));
    public void Dispose() => _listener.Close();
}

static class Test
{
    /// <summary>เก็บบรรทัด log ที่เขียนหลังจากนี้</summary>
    public static ConcurrentQueue<string> CaptureLog() { var lines = new ConcurrentQueue<string>(); Log.OnLine = lines.Enqueue; return lines; }

    /// <summary>working directory ใหม่ว่างๆ (Program Files / Windows folder ของ Mono = cwd)</summary>
    public static string NewWorkDir()
    {
        // A GUID name keeps each test's directory separate, and it becomes the process working
        // directory.
        var dir = Path.Combine(Path.GetTempPath(), "synedor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Environment.CurrentDirectory = dir;
    }

    public static void WaitFor(Func<bool> done, int seconds = 30)
    {
        // Polls every 100 ms, pumping WinForms messages so form handlers can run; on timeout it
        // returns silently.
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;) { Application.DoEvents(); Thread.Sleep(100); }
    }
}
