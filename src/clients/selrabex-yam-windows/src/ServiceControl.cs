/*
 * Installs, removes, starts and stops the agent's Windows service by running sc.exe and reading
 * its combined text output. Every operation goes through Sc, and the installed and state checks
 * search that output for the 1060 marker or for state words. Install needs elevation. It removes
 * any existing service and waits for it to disappear, copies the running executable into the
 * install folder, then creates, describes and configures restarts for the service before starting
 * it. Results come back as Thai status strings for display instead of exceptions.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace SyneDor;

// ติดตั้ง/ถอน/สั่ง Windows Service ผ่าน sc.exe — ต้อง Administrator
public static class ServiceControl
{
    public static bool IsElevated()
    {
        // Any failure while reading the current identity is reported as not elevated.
        try
        {
            var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Stdout is read to the end before stderr, and the two are concatenated into one string. The
    /// wait of up to 15 seconds only begins after both streams have closed.
    /// </summary>
    internal static (int code, string output) Sc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(15_000);
        return (p.ExitCode, output);
    }

    /// <summary>
    /// Any query output that lacks 1060 counts as installed. StateText treats that same marker as
    /// "not installed".
    /// </summary>
    public static bool IsInstalled() => !Sc($"query {AppInfo.ServiceName}").output.Contains("1060");

    public static string StateText()
    {
        var q = Sc($"query {AppInfo.ServiceName}").output;
        // The 1060 check runs first. Output that matches none of the words falls through to the
        // "unknown state" text.
        if (q.Contains("1060")) return "ยังไม่ติดตั้ง";
        if (q.Contains("RUNNING")) return "กำลังทำงาน";
        if (q.Contains("STOPPED")) return "หยุดอยู่";
        if (q.Contains("START_PENDING")) return "กำลังเริ่ม...";
        if (q.Contains("STOP_PENDING")) return "กำลังหยุด...";
        return "ไม่ทราบสถานะ";
    }

    public static string Install()
    {
        if (!IsElevated()) return "ต้องรันแบบ Administrator (คลิกขวา → Run as administrator)";
        try
        {
            // IsInstalled is queried again before each step. The loop below polls at most 30
            // times, one second apart.
            if (IsInstalled()) Sc($"stop {AppInfo.ServiceName}");
            if (IsInstalled()) Sc($"delete {AppInfo.ServiceName}");
            for (var i = 0; i < 30 && IsInstalled(); i++) Thread.Sleep(1000); // stop ไม่รอ, delete แค่ mark — รอจน service หายจริง (exe เลิกถูกล็อก)

            Directory.CreateDirectory(AppInfo.InstallDir);
            // If ProcessPath is null, the path is rebuilt from the base directory plus
            // ExeName.exe.
            var self = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppInfo.ExeName + ".exe");
            // The copy is skipped when the agent is already running from the install path,
            // compared as full paths ignoring case, so a file is never copied onto itself.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(AppInfo.InstalledExe), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, AppInfo.InstalledExe, overwrite: true);

            // binPath wraps the exe path in escaped quotes so that paths with spaces survive, and
            // appends --service. start= auto makes the service start at boot.
            var (code, output) = Sc($"create {AppInfo.ServiceName} binPath= \"\\\"{AppInfo.InstalledExe}\\\" --service\" start= auto DisplayName= \"{AppInfo.ServiceDisplay}\"");
            if (code != 0) return "สร้าง service ไม่สำเร็จ: " + output;
            Sc($"description {AppInfo.ServiceName} \"เก็บ metrics (CPU/RAM/disk/postgres/service/docker) ส่งเข้า SELRABEX YAM\"");
            // The first three failures each trigger a restart after 5000 ms. The failure count
            // resets after 60 seconds without a failure.
            Sc($"failure {AppInfo.ServiceName} reset= 60 actions= restart/5000/restart/5000/restart/5000");
            var (c2, o2) = Sc($"start {AppInfo.ServiceName}");
            return c2 == 0 ? "ติดตั้ง + เริ่ม service สำเร็จ" : "ติดตั้งแล้ว แต่ start ไม่ขึ้น: " + o2;
        }
        catch (Exception e) { return "ติดตั้งล้มเหลว: " + e.Message; }
    }

    public static string Uninstall()
    {
        if (!IsElevated()) return "ต้องรันแบบ Administrator";
        Sc($"stop {AppInfo.ServiceName}");
        var (code, output) = Sc($"delete {AppInfo.ServiceName}");
        return code == 0 ? "ถอน service แล้ว" : "ถอนไม่สำเร็จ: " + output;
    }

    /// <summary>
    /// Only the 1060 case is told apart here. Every other outcome is reported as the command having
    /// been sent.
    /// </summary>
    public static string Start() => Sc($"start {AppInfo.ServiceName}").output.Contains("1060") ? "ยังไม่ติดตั้ง" : "สั่ง start แล้ว";
    public static string Stop() => Sc($"stop {AppInfo.ServiceName}").output.Contains("1060") ? "ยังไม่ติดตั้ง" : "สั่ง stop แล้ว";
}
