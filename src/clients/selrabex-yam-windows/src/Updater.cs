/*
 * Self-updates the agent. It posts its hardware code, machine id and version to the check-update
 * endpoint, and when an update with a download URL is offered, it downloads the zip into a temp
 * folder named after the version. It then checks the SHA-256 when one is given, extracts the zip
 * and finds the agent exe. A detached batch file stops the service, copies the new exe over the
 * installed one and starts the service again, so this process never overwrites its own file. Every
 * failure is logged and swallowed, which leaves the current version running.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SyneDor;

// อัป agent อัตโนมัติ: เช็ค /api/clients/check-update → ถ้าใหม่ ดาวน์โหลดเว็บ
// ตรวจ sha256 → เปลี่ยน binary แล้วรีสตาร์ท service
public class Updater
{
    /// <summary>
    /// This 5-minute timeout covers both the update check and the package download.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private class CheckResp
    {
        [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
        [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }

    public async Task CheckAndApplyAsync(AppConfig cfg, CancellationToken ct)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new { hardware = AppInfo.RepoCode, machine_id = cfg.MachineId, version = AppInfo.Version });
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(AppInfo.CheckUpdateUrl, content, ct);
            if (!resp.IsSuccessStatusCode) { Log.Write($"[update] check HTTP {(int)resp.StatusCode}"); return; }
            var data = await resp.Content.ReadFromJsonAsync<CheckResp>(ct);
            // A null body, no update, or a missing URL all return quietly without writing to the
            // log.
            if (data is null || !data.UpdateAvailable || string.IsNullOrEmpty(data.DownloadUrl)) return;

            Log.Write($"[update] พบเวอร์ชันใหม่ {data.LatestVersion} — ดาวน์โหลด");
            // If LatestVersion is null, the folder is named "new".
            var tmp = Path.Combine(Path.GetTempPath(), "SyneDorUpd", data.LatestVersion ?? "new");
            Directory.CreateDirectory(tmp);
            var zip = Path.Combine(tmp, "package.zip");
            using (var s = await _http.GetStreamAsync(data.DownloadUrl, ct)) { using var fs = File.Create(zip); await s.CopyToAsync(fs, ct); }

            // When no hash is supplied, verification is skipped entirely.
            if (!string.IsNullOrEmpty(data.Sha256))
            {
                var got = Sha256File(zip);
                // Any prefix up to the first colon is removed, so "sha256:ab12" becomes "ab12".
                // The comparison ignores case because ToHexString produces uppercase.
                var want = data.Sha256!; var colon = want.IndexOf(':'); if (colon >= 0) want = want[(colon + 1)..];
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase)) { Log.Write($"[update] sha256 ไม่ตรง — ยกเลิก"); return; }
            }

            var extractDir = Path.Combine(tmp, "extract");
            // A leftover extraction folder is deleted first, because ExtractToDirectory without
            // overwrite fails on files that already exist.
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zip, extractDir);
            // The zip is searched recursively for the exe, and the first match is used.
            var newExe = Directory.GetFiles(extractDir, AppInfo.ExeName + ".exe", SearchOption.AllDirectories).FirstOrDefault();
            if (newExe is null) { Log.Write("[update] ไม่พบ " + AppInfo.ExeName + ".exe ใน zip"); return; }

            // helper batch: ปิด service เก่า → copy ทับขา exe เดิม → เปิด service ใหม่
            var bat = Path.Combine(tmp, "apply.bat");
            // The pauses give this process 2 seconds to finish logging and the exe 3 seconds to be
            // released after the stop. Output from sc and copy is discarded.
            File.WriteAllText(bat, "@echo off\r\n" +
                "timeout /t 2 /nobreak >nul\r\n" +
                $"sc stop {AppInfo.ServiceName} >nul 2>&1\r\n" +
                "timeout /t 3 /nobreak >nul\r\n" +
                $"copy /Y \"{newExe}\" \"{AppInfo.InstalledExe}\" >nul\r\n" +
                $"sc start {AppInfo.ServiceName} >nul 2>&1\r\n");
            // The batch is not awaited. Once it stops the service, this process ends too.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { UseShellExecute = false, CreateNoWindow = true });
            Log.Write($"[update] กำลังสลับเป็น {data.LatestVersion} + restart service");
        }
        catch (Exception e) { Log.Write("[update] error: " + Log.Flat(e)); }
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns it as uppercase hex.
    /// </summary>
    static string Sha256File(string path)
    {
        using var sha = SHA256.Create(); using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
