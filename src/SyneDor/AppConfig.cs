/*
 * Holds the agent's settings and the Postgres instances it watches, read from and written to a
 * JSON file under the common application data folder. Callers get a fresh copy from Load each
 * time, with defaults when the file is missing or unreadable. A machine id is generated and saved
 * on first use. AppInfo holds fixed names, the version and URLs derived from them.
 */
using System.Text.Json;
using Npgsql;

namespace SyneDor;

/// <summary>instance Postgres ที่จะเฝ้า — Primary ตัวแรกรายงาน RAM ของ host (กัน count ซ้ำ)</summary>
public class PgInstance
{
    public string Name { get; set; } = "main";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5432;
    public string Db { get; set; } = "postgres";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Primary { get; set; } = true;

    /// <summary>
    /// The builder quotes the user-entered values, and the fixed suffix adds an 8-second connect
    /// timeout, a 15-second command timeout and SSL settings.
    /// </summary>
    public string ConnString() =>
        new NpgsqlConnectionStringBuilder { Host = Host, Port = Port, Database = Db, Username = User, Password = Password }.ConnectionString +
        ";Timeout=8;Command Timeout=15;SSL Mode=Prefer;Trust Server Certificate=true";
}

/// <summary>ค่าตั้งค่า agent — เก็บที่ %ProgramData%\SyneDor\config.json</summary>
public class AppConfig
{
    public string BackendUrl { get; set; } = AppInfo.DefaultBackend;
    public string AgentToken { get; set; } = "";       // write-scope agent token (pssyam_…)
    public string HostName { get; set; } = Environment.MachineName; // ชื่อเครื่อง (dashboard)
    public int IntervalSeconds { get; set; } = 30;
    public List<PgInstance> Postgres { get; set; } = new();
    public List<string> WatchServices { get; set; } = new();   // Windows service names
    public List<string> WatchProcesses { get; set; } = new();  // process names (exe ไม่ใส่ .exe)
    public bool DockerEnabled { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public int UpdateCheckMinutes { get; set; } = 60;        // default 1h

    // ── SSL discovery from IIS (default OFF) ──
    public bool DiscoverSsl { get; set; } = false;
    public int DiscoverIntervalMinutes { get; set; } = 360;  // default 6h

    /// <summary>machine id — hostname + ส่วนสุ่มสั้น กันชื่อชน</summary>
    public string MachineId { get; set; } = "";

    /// <summary>
    /// Used only by Save, which writes indented JSON with the property names as declared.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyneDor");
    public static string ConfigPath => Path.Combine(DataDir, "config.json");

    public static AppConfig Load()
    {
        // A blank MachineId is filled in and saved during load. Save failures are ignored, so if
        // the file can't be written, each later Load makes a new id.
        AppConfig c;
        // Reads with default options, so property names in the file must match the declared
        // casing. A missing file, a file holding null, or invalid JSON all give an all-defaults
        // config without an error.
        try { c = File.Exists(ConfigPath) ? (JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new()) : new(); }
        catch { c = new(); }
        // ถ้ายังไม่เคยมี machine id → สุ่มเอง + เก็บ
        if (string.IsNullOrWhiteSpace(c.MachineId)) { c.MachineId = MakeMachineId(); try { c.Save(); } catch { } }
        return c;
    }
    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
    }
    private static string MakeMachineId()
    {
        var host = Environment.MachineName;
        // "N" gives 32 hex digits without hyphens, and the first 8 follow the host name; host
        // WEB01 gives WEB01- plus 8 hex digits.
        var rand = Guid.NewGuid().ToString("N")[..8];
        return $"{host}-{rand}";
    }
}

public static class AppInfo
{
    public const string Version = "v1.0.1"; // bump ทุกครั้งที่ ship
    public const string ServiceName = "SyneDor";
    public const string ExeName = "SyneDor";
    public const string ServiceDisplay = "SELRABEX YAM Monitoring Agent";
    public const string RepoCode = "selrabex-yam-windows"; // hub repo code สำหรับ auto-update
    public const string HubBaseUrl = "https://releases.example";
    public const string DefaultBackend = "https://metrics.example";
    /// <summary>
    /// SYNEDOR_HUB_URL replaces the hub base when it is set. Trailing slashes are trimmed first, so
    /// a base ending in "/" doesn't yield a double slash before the path.
    /// </summary>
    public static string CheckUpdateUrl => (Environment.GetEnvironmentVariable("SYNEDOR_HUB_URL") ?? HubBaseUrl).TrimEnd('/') + "/api/clients/check-update"; // SYNEDOR_HUB_URL = hub ในเครื่อง (ทดสอบ)
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceName);
    public static string InstalledExe => Path.Combine(InstallDir, ExeName + ".exe");
}
