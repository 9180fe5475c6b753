/*
 * Gathers one snapshot of host, PostgreSQL, watched service/process and Docker state into an
 * IngestPayload. Collect calls Host, Postgres, Services and Docker in turn. Host's CPU, network
 * and disk figures are rates measured against the previous call on the same instance, so one
 * collector should be kept for the life of the loop. Postgres and Docker handle per-source
 * failures themselves, so a dead database or an absent docker still yields a payload. RAM and disk
 * counters take different paths on Windows and on Mono/Linux.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Npgsql;

namespace SyneDor;

/// <summary>เก็บเมตริก 1 รอบ: host · postgres · service/process · docker</summary>
public class MetricsCollector
{
    /// <summary>
    /// The "_Total" instance gives whole-machine CPU across all processors.
    /// </summary>
    private readonly PerformanceCounter _cpu = new("Processor", "% Processor Time", "_Total");
    /// <summary>
    /// Each is null when the PhysicalDisk category does not exist, and Host then reports null disk
    /// rates.
    /// </summary>
    private readonly PerformanceCounter? _diskRead = DiskCounter("Disk Read Bytes/sec"), _diskWrite = DiskCounter("Disk Write Bytes/sec");
    /// <summary>
    /// These hold the byte totals and time of the previous Host call; _netAt at MinValue means
    /// there is no previous sample yet.
    /// </summary>
    private long _rx, _tx;
    private DateTime _netAt = DateTime.MinValue;

    /// <summary>CPU % ทั้งเครื่องตั้งแต่เรียกครั้งก่อน — ครั้งแรกใช้ prime</summary>
    public double Cpu() => _cpu.NextValue();

    /// <summary>
    /// The timestamp is UTC in round-trip "o" format. When DockerEnabled is false, docker is never
    /// run and an empty list is sent.
    /// </summary>
    public IngestPayload Collect(AppConfig cfg) =>
        new(cfg.MachineId, AppInfo.Version, cfg.HostName, DateTime.UtcNow.ToString("o"), Host(), Postgres(cfg), Services(cfg), cfg.DockerEnabled ? Docker() : new());

    private HostDto Host()
    {
        var (total, used) = Ram();
        // Only ready fixed drives are included; dividing by 1024³ gives GB, e.g. 500,107,862,016
        // bytes → 465.8.
        var disks = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => new DiskDto(d.Name, Math.Round(d.TotalSize / 1073741824.0, 1), Math.Round((d.TotalSize - d.TotalFreeSpace) / 1073741824.0, 1))).ToList();
        // Reading WorkingSet64 of a process that has already exited throws
        // InvalidOperationException; the lambda returns null and OfType drops it, so the top five
        // come from whatever survives.
        var top = Process.GetProcesses().Select(p => { try { return new ProcDto(p.ProcessName, Mb(p.WorkingSet64)); } catch (InvalidOperationException) { return null; } }) // จบไประหว่างอ่าน (Mono อ่าน /proc ทีหลัง)
            .OfType<ProcDto>().OrderByDescending(p => p.RamMb).Take(5).ToList();
        // network: Mbps ตั้งแต่ Collect ครั้งก่อน (ครั้งแรก = null)
        long rx = 0, tx = 0;
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        { var s = n.GetIPv4Statistics(); rx += s.BytesReceived; tx += s.BytesSent; }
        // On the first call _netAt is MinValue, so secs is huge but is not used.
        var secs = (DateTime.UtcNow - _netAt).TotalSeconds;
        double? rxMbps = null, txMbps = null;
        // Mbps = byte delta × 8 / 1e6 / seconds, e.g. 12,500,000 bytes received over 10 s → 10
        // Mbps.
        if (_netAt != DateTime.MinValue) { rxMbps = Math.Round((rx - _rx) * 8 / 1e6 / secs, 3); txMbps = Math.Round((tx - _tx) * 8 / 1e6 / secs, 3); }
        (_rx, _tx, _netAt) = (rx, tx, DateTime.UtcNow);
        // The disk counters give bytes/sec; dividing by 1,048,576 reports MB/s.
        return new HostDto(Math.Round(Cpu(), 1), total, used, disks, top, rxMbps, txMbps,
            _diskRead is null ? null : Math.Round(_diskRead.NextValue() / 1048576.0, 2), _diskWrite is null ? null : Math.Round(_diskWrite.NextValue() / 1048576.0, 2));
    }

    private static PerformanceCounter? DiskCounter(string name) =>
        PerformanceCounterCategory.Exists("PhysicalDisk") ? new PerformanceCounter("PhysicalDisk", name, "_Total") : null; // Mono ไม่มี PhysicalDisk

    private static double Mb(long bytes) => Math.Round(bytes / 1048576.0, 1);

    /// <summary>RAM ทั้งหมด / ที่ใช้อยู่ (MB)</summary>
    private static (double total, double used) Ram()
    {
        // A meminfo line such as "MemTotal:  16384 kB" splits into name, number and unit. Values
        // are in kB, so they are multiplied by 1024 before Mb, and used = MemTotal − MemAvailable.
        if (File.Exists("/proc/meminfo")) // Mono บน Linux
        {
            var kb = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToDictionary(f => f[0], f => long.Parse(f[1]));
            return (Mb(kb["MemTotal"] * 1024), Mb((kb["MemTotal"] - kb["MemAvailable"]) * 1024));
        }
        // GlobalMemoryStatusEx needs Length set to the structure size before the call.
        var m = new MemStatus { Length = (uint)Marshal.SizeOf(typeof(MemStatus)) };
        GlobalMemoryStatusEx(ref m);
        return (Mb((long)m.TotalPhys), Mb((long)(m.TotalPhys - m.AvailPhys)));
    }
    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX layout so sequential marshalling
    /// lines up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    /// <summary>จำนวน connection ต่อ instance — RAM เฉพาะ Primary ตัวแรก (กัน count ซ้ำ)</summary>
    private static List<PgDto> Postgres(AppConfig cfg)
    {
        var list = new List<PgDto>();
        // Only the first instance flagged Primary gets the RAM figure; every other instance sends
        // null.
        var primary = cfg.Postgres.FirstOrDefault(p => p.Primary);
        foreach (var p in cfg.Postgres)
        {
            try
            {
                // Each instance opens and disposes its own connection inside the try, so an
                // unreachable one is logged and left out of the list.
                using var conn = new NpgsqlConnection(p.ConnString());
                conn.Open();
                using var cmd = new NpgsqlCommand("select count(*) from pg_stat_activity", conn);
                // count(*) over pg_stat_activity counts every backend row visible to that login.
                var n = Convert.ToInt32(cmd.ExecuteScalar());
                // RAM is the summed working set of every process named "postgres" on the machine,
                // not per instance, which is why only one instance carries it. Processes that exit
                // mid-sum count as 0, and the primary check compares references.
                list.Add(new PgDto(p.Name, n, p == primary ? Mb(Process.GetProcessesByName("postgres").Sum(x => { try { return x.WorkingSet64; } catch (InvalidOperationException) { return 0; } })) : null));
            }
            catch (Exception ex) { Log.Write("[pg] " + p.Name + ": " + Log.Flat(ex)); }
        }
        return list;
    }

    /// <summary>Windows service (สถานะจาก sc query) + process (running/stopped)</summary>
    private static List<SvcDto> Services(AppConfig cfg)
    {
        var list = cfg.WatchServices.Select(n =>
        {
            var output = ServiceControl.Sc($"query \"{n}\"").output;
            // Output containing "1060" (service does not exist) maps to not_found. Otherwise the
            // word after the state number is lowercased, e.g. "STATE : 4 RUNNING" → "running". No
            // regex match yields an empty status.
            return new SvcDto(n, output.Contains("1060") ? "not_found" : Regex.Match(output, @"STATE\s*:\s*\d+\s+(\w+)").Groups[1].Value.ToLowerInvariant());
        }).ToList();
        // A watched process counts as "running" if at least one process has that name.
        list.AddRange(cfg.WatchProcesses.Select(n => new SvcDto(n, Process.GetProcessesByName(n).Length > 0 ? "running" : "stopped")));
        return list;
    }

    /// <summary>ทุก container + CPU/RAM ของตัวที่รันอยู่ · ไม่มี docker = list ว่าง</summary>
    private static List<DockerDto> Docker()
    {
        try
        {
            // stats covers running containers only, keyed by name. CPU such as "3.25%" → 3.25 is
            // parsed with the invariant culture, and memory is taken from the part before "/".
            var stats = Lines(Run("docker", "stats --no-stream --format \"{{.Name}}|{{.CPUPerc}}|{{.MemUsage}}\""))
                .ToDictionary(f => f[0], f => (cpu: double.Parse(f[1].Trim().TrimEnd('%'), CultureInfo.InvariantCulture), mem: MemMb(f[2].Split('/')[0])));
            // ps -a lists every container; those missing from stats (stopped, or stats timed out
            // and returned "") get null CPU and memory.
            return Lines(Run("docker", "ps -a --format \"{{.Names}}|{{.State}}\""))
                .Select(f => stats.TryGetValue(f[0], out var s) ? new DockerDto(f[0], f[1], s.cpu, s.mem) : new DockerDto(f[0], f[1], null, null)).ToList();
        }
        catch (Win32Exception) { return new(); }
    }

    /// <summary>
    /// Lines are trimmed, blank ones dropped, and each is split on '|'.
    /// </summary>
    private static IEnumerable<string[]> Lines(string output) => output.Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.Trim().Split('|'));

    /// <summary>
    /// "12.5MiB" → 12.5, "1.2GiB" → 1228.8, "512KiB" → 0.5; a bare "B" value is bytes divided by
    /// 1,048,576.
    /// </summary>
    private static double MemMb(string usage) // "12.5MiB"
    {
        var m = Regex.Match(usage.Trim(), @"^([\d.]+)\s*([KMG]i)?B$");
        var v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return Math.Round(m.Groups[2].Value switch { "Gi" => v * 1024, "Ki" => v / 1024, "" => v / 1048576, _ => v }, 1);
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
        var output = p.StandardOutput.ReadToEndAsync(); // อ่านระหว่างรอ — ให้ timeout 15 วิ มีผลจริง
        // After 15 s the child is killed and "" is returned, which Lines turns into no rows.
        if (!p.WaitForExit(15_000)) { p.Kill(); return ""; }
        return output.Result;
    }
}
