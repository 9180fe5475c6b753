/*
 * Checks the agent loop end to end: RunAgent hosts AgentWorker against a local TestServer and
 * stops once a condition holds, while other tests call MetricsCollector and IngestClient directly.
 * The tests rely on the shared config file, working directory and log hook from Helpers.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SyneDor.Tests;

public class AgentLoopTests
{
    private static PgInstance Pg(string name, int port, bool primary) => new() { Name = name, Port = port, User = "postgres", Password = "postgres", Primary = primary };

    /// <summary>host AgentWorker แบบเดียวกับ Program.RunService จน until() เป็นจริง</summary>
    internal static async Task RunAgent(AppConfig cfg, Func<bool> until)
    {
        // The worker is not handed cfg, so it is written to the config file before the host
        // starts.
        cfg.Save();
        var b = Host.CreateApplicationBuilder();
        b.Services.AddWindowsService(o => o.ServiceName = "SyneDor");
        b.Services.AddHostedService<AgentWorker>();
        using var host = b.Build();
        await host.StartAsync();
        // WaitFor gives up after 30 s even if until() stays false; the asserts after RunAgent then
        // report the failure.
        Test.WaitFor(until);
        await host.StopAsync();
    }

    [Fact]
    public async Task Loop_sends_host_postgres_and_process_metrics()
    {
        using var backend = new TestServer(_ => TestServer.Json(200, "{}"));
        var log = Test.CaptureLog();
        var me = Process.GetCurrentProcess().ProcessName;
        // "gone" points at port 1 so its connection fails; "replica" reuses 5432 so it connects
        // but is not primary. The run stops as soon as the backend has recorded any request.
        await RunAgent(new AppConfig { BackendUrl = backend.Url, AgentToken = "t0k", AutoUpdate = false, DockerEnabled = false,
            Postgres = { Pg("main", 5432, true), Pg("replica", 5432, false), Pg("gone", 1, false) }, WatchProcesses = { me } }, () => !backend.Seen.IsEmpty);

        var (path, auth, body) = backend.Seen.First();
        Assert.Equal("/api/metrics/ingest", path);
        Assert.Equal("Bearer t0k", auth);
        var p = JsonDocument.Parse(body).RootElement;
        Assert.True(p.GetProperty("host").GetProperty("ram_total_mb").GetDouble() > 0);
        var pg = p.GetProperty("postgres").EnumerateArray().ToList();
        // "gone" is absent because a failing instance is logged and dropped instead of sent.
        Assert.Equal(new[] { "main", "replica" }, pg.Select(x => x.GetProperty("instance").GetString()));
        Assert.True(pg[0].GetProperty("connections").GetInt32() >= 1);
        Assert.True(pg[0].GetProperty("ram_used_mb").GetDouble() > 0);
        Assert.False(pg[1].TryGetProperty("ram_used_mb", out _)); // RAM เฉพาะ primary
        Assert.Contains(log, l => l.Contains("[pg] gone: "));
        Assert.Contains(p.GetProperty("services").EnumerateArray(), s => s.GetProperty("name").GetString() == me && s.GetProperty("status").GetString() == "running");
    }

    [Fact]
    public async Task Loop_without_token_sends_nothing()
    {
        using var backend = new TestServer(_ => TestServer.Json(200, "{}"));
        var log = Test.CaptureLog();
        // With no token there is no request to wait for, so the stop condition is the first
        // "[agent]" log line.
        await RunAgent(new AppConfig { BackendUrl = backend.Url, AgentToken = "", AutoUpdate = false }, () => log.Any(l => l.Contains("[agent]")));
        Assert.Contains(log, l => l.Contains("[agent] ยังไม่ได้ตั้ง BackendUrl/AgentToken — ข้ามรอบ"));
        Assert.Empty(backend.Seen);
    }

    [Fact]
    public void Docker_that_stalls_times_out_and_its_containers_are_still_listed()
    {
        var docker = Path.Combine(Test.NewWorkDir(), "docker"); // Mono หา exe ใน cwd ก่อน PATH
        // In the fake docker, "stats" sleeps 60 s, longer than the 15 s Run timeout; every other
        // command passes through to the real docker.
        File.WriteAllText(docker, "#!/bin/sh\n[ \"$1\" = stats ] && exec sleep 60\nexec docker \"$@\"\n"); // daemon ไม่ตอบ stats
        Process.Start("chmod", "+x " + docker)!.WaitForExit();
        var collect = Task.Run(() => new MetricsCollector().Collect(new AppConfig { DockerEnabled = true }));
        Assert.True(collect.Wait(30_000), "รอบเก็บค้างเพราะ docker stats");
        // The names come from ps -a; the null CPU values show the timed-out stats produced no
        // figures.
        Assert.Equal(new[] { ("web", (double?)null), ("redis", null), ("backup", null) }, collect.Result.Docker.Select(d => (d.Name, d.CpuPct)));
    }

    [Fact]
    public void Processes_that_end_during_a_round_do_not_break_it()
    {
        // Constantly spawned short-lived processes make some exit between GetProcesses and the
        // memory read.
        using var churn = Process.Start("sh", "-c \"while :; do /bin/true; done\"")!; // process สั้นๆ เกิด-จบตลอด
        // Ten rounds run on one collector, and each must still produce a top-process list.
        try { var collector = new MetricsCollector(); for (var i = 0; i < 10; i++) Assert.NotEmpty(collector.Collect(new AppConfig { DockerEnabled = false }).Host.TopProcesses); }
        finally { churn.Kill(); }
    }

    [Fact]
    public async Task Send_with_error_status_fails_and_logs_it()
    {
        using var backend = new TestServer(_ => TestServer.Json(503, "down"));
        var log = Test.CaptureLog();
        var cfg = new AppConfig { BackendUrl = backend.Url, AgentToken = "t", DockerEnabled = false };
        // A 503 answer makes SendAsync return false and logs the status together with the body.
        Assert.False(await new IngestClient().SendAsync(cfg, new MetricsCollector().Collect(cfg), CancellationToken.None));
        Assert.Contains(log, l => l.Contains("[ingest] HTTP 503 down"));
    }
}
