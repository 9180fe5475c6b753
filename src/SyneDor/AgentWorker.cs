/*
 * Runs the agent as a hosted background loop. Each round reloads the config, collects metrics and
 * posts them to the backend, then runs the update check and IIS SSL discovery on their own minute
 * timers. A failing round is logged and the loop carries on, sleeping between rounds until the
 * host cancels.
 */
using Microsoft.Extensions.Hosting;

namespace SyneDor;

/// <summary>ลูปหลัก: เก็บเมตริก → ส่ง backend ทุก N วินาที · ดู update รุ่นใหม่ทุก ~1 ชม (ปรับได้)</summary>
public class AgentWorker : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        Log.Write($"SyneDor {AppInfo.Version} starting (machine={AppConfig.Load().MachineId})");
        var collector = new MetricsCollector();
        var client = new IngestClient();
        var updater = new Updater();
        // Both timers start at DateTime.MinValue, so the first round runs the update check and
        // discovery at once when they are enabled.
        var lastUpdate = DateTime.MinValue;
        var lastDiscover = DateTime.MinValue;
        collector.Cpu(); // prime delta counter

        while (!ct.IsCancellationRequested)
        {
            // Reloaded every round, so edits saved from the settings window take effect on the
            // next round without restarting the service.
            var cfg = AppConfig.Load();
            try
            {
                // Only the ingest is skipped here; the update check and discovery below still run
                // on their timers.
                if (string.IsNullOrWhiteSpace(cfg.AgentToken) || string.IsNullOrWhiteSpace(cfg.BackendUrl))
                {
                    Log.Write("[agent] ยังไม่ได้ตั้ง BackendUrl/AgentToken — ข้ามรอบ (เปิด config UI เพื่อตั้งค่า)");
                }
                else
                {
                    var payload = collector.Collect(cfg);
                    var ok = await client.SendAsync(cfg, payload, ct);
                    if (ok)
                        Log.Write($"[agent] ส่งแล้ว · cpu {payload.Host.CpuPct}% · ram {payload.Host.RamUsedMb}/{payload.Host.RamTotalMb}MB · pg {payload.Postgres.Count} · svc {payload.Services.Count} · docker {payload.Docker.Count}");
                }

                // เช็ค update — หลัง ingest + debounce
                if (cfg.AutoUpdate && (DateTime.Now - lastUpdate).TotalMinutes >= cfg.UpdateCheckMinutes)
                {
                    // Stamped before the await, so a check that throws still waits the full
                    // UpdateCheckMinutes before the next try.
                    lastUpdate = DateTime.Now;
                    await updater.CheckAndApplyAsync(cfg, ct);
                }

                // ค้นหา SSL จาก IIS → ส่ง hosts (default ปิด)
                if (cfg.DiscoverSsl && (DateTime.Now - lastDiscover).TotalMinutes >= cfg.DiscoverIntervalMinutes)
                {
                    lastDiscover = DateTime.Now;
                    var hosts = SslDiscovery.IisHttpsHosts();
                    if (hosts.Count > 0)
                    {
                        var added = await client.DiscoverSslAsync(cfg, hosts, ct);
                        Log.Write($"[ssl-discover] เจอ {hosts.Count} โฮสต์ · เพิ่มใหม่ {added}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown in the round, so one bad collect, update or discovery
                // doesn't end the loop.
                Log.Write("[agent] loop error: " + Log.Flat(ex));
            }

            // Floors the sleep at 5 seconds: an IntervalSeconds of 0 or less waits 5 s, and 30
            // waits 30 s.
            var wait = Math.Max(5, cfg.IntervalSeconds);
            // Task.Delay throws TaskCanceledException when the host cancels, which ends the loop
            // here.
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); }
            catch (TaskCanceledException) { break; }
        }
        Log.Write("SyneDor stopping");
    }
}
