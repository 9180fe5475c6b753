/*
 * Tests the updater against a fake hub, and IIS HTTPS host discovery against a fake appcmd.exe.
 * CheckUpdate creates an install directory holding an "old" exe and serves a zip whose exe reads
 * "new". It points the updater at the hub through SYNEDOR_HUB_URL and runs one check. The sha
 * callback decides which digest, if any, the hub advertises.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyneDor.Tests;

public class UpdateAndSslTests
{
    /// <summary>hub ที่ตอบ check-update ตาม sha ที่ให้ (null = ไม่มีรุ่นใหม่) และเสิร์ฟ zip ที่มี SyneDor.exe "new"</summary>
    private static async Task<(TestServer Hub, ConcurrentQueue<string> Log)> CheckUpdate(Func<string, string?> sha)
    {
        Test.NewWorkDir();
        Directory.CreateDirectory(AppInfo.InstallDir);
        File.WriteAllText(AppInfo.InstalledExe, "old");
        // leaveOpen keeps the MemoryStream usable after the archive is disposed and its central
        // directory written; hashing before that would hash an incomplete zip.
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("pkg/SyneDor.exe").Open())) w.Write("new");
        // This is uppercase hex with no dashes; the callback may alter it, or return null to say
        // there is no update.
        var real = BitConverter.ToString(SHA256.Create().ComputeHash(zip.ToArray())).Replace("-", "");
        // /pkg.zip serves the archive; every other path gets the check-update answer, with
        // download_url made absolute from the request URI.
        var hub = new TestServer(u => u.AbsolutePath == "/pkg.zip" ? (200, zip.ToArray()) : TestServer.Json(200, sha(real) is { } s
            ? $"{{\"update_available\":true,\"latest_version\":\"v9.0.0\",\"download_url\":\"{new Uri(u, "/pkg.zip")}\",\"sha256\":\"sha256:{s}\"}}"
            : "{\"update_available\":false}"));
        Environment.SetEnvironmentVariable("SYNEDOR_HUB_URL", hub.Url);
        var log = Test.CaptureLog();
        await new Updater().CheckAndApplyAsync(new AppConfig { MachineId = "m1" }, CancellationToken.None);
        return (hub, log);
    }

    [Fact]
    public async Task Update_with_matching_sha256_replaces_the_installed_exe()
    {
        // The digest is lowercased while the computed one is uppercase, so it still has to be
        // accepted.
        var (hub, log) = await CheckUpdate(real => real.ToLowerInvariant());
        using (hub)
        {
            // The first recorded request is the check-update call; its body must carry RepoCode as
            // hardware and the running version.
            var check = JsonDocument.Parse(hub.Seen.First().Body).RootElement;
            Assert.Equal((AppInfo.RepoCode, AppInfo.Version), (check.GetProperty("hardware").GetString(), check.GetProperty("version").GetString()));
            Assert.Contains(log, l => l.Contains("[update] พบเวอร์ชันใหม่ v9.0.0"));
            // The replacement finishes outside the awaited call, so the file is polled.
            Test.WaitFor(() => File.ReadAllText(AppInfo.InstalledExe) == "new"); // apply.bat ผ่าน cmd.exe
            Assert.Equal("new", File.ReadAllText(AppInfo.InstalledExe));
        }
    }

    [Fact]
    public async Task Update_with_wrong_sha256_or_none_available_is_not_applied()
    {
        // "00ff" never matches. Then null advertises no update, and only the check request may
        // arrive.
        var (hub, log) = await CheckUpdate(_ => "00ff");
        using (hub) Assert.Contains(log, l => l.Contains("[update] sha256 ไม่ตรง — ยกเลิก"));
        (hub, _) = await CheckUpdate(_ => null);
        using (hub) Assert.Equal(new[] { "/api/clients/check-update" }, hub.Seen.Select(s => s.Path)); // ไม่ดาวน์โหลด
    }

    [Fact]
    public async Task Loop_discovers_iis_https_hosts_and_posts_them()
    {
        var dir = Path.Combine(Test.NewWorkDir(), "system32", "inetsrv"); // Windows folder ของ Mono = cwd
        Directory.CreateDirectory(dir);
        // The script prints a fixed site listing. Only two hosts are expected in the posted body,
        // so every other binding here must be filtered out by discovery.
        File.WriteAllText(Path.Combine(dir, "appcmd.exe"), "#!/bin/sh\ncat <<'X'\n" +
            "SITE \"Shop\" (id:1,bindings:http/*:80:blog.example.com,https/*:443:shop.example.com,https/*:443:Shop.Example.com,state:Started)\n" +
            "SITE \"Misc\" (id:2,bindings:https/*:443:localhost,https/*:443:a.localhost,https/*:443:203.0.113.7,https/*:443:*.example.com,https/*:443:www.example.com," +
            "https/*:443:ipv4.example.com,https/*:443:webmail.example.com,https/*:443:dev.example.com,https/*:443:api-staging.example.com,https/*:443:uat.example.com," +
            "https/*:443:shop.test.example.com,https/*:8443:api.example.com,state:Started)\nX\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "appcmd.exe"))!.WaitForExit();
        // The discover answer's counts feed the "เจอ 2 โฮสต์ · เพิ่มใหม่ 1" log line.
        using var backend = new TestServer(u => TestServer.Json(200, u.AbsolutePath == "/api/monitors/discover" ? "{\"discovered\":2,\"added\":1}" : "{}"));
        var log = Test.CaptureLog();
        await AgentLoopTests.RunAgent(new AppConfig { BackendUrl = backend.Url, AgentToken = "t0k", AutoUpdate = false, DockerEnabled = false, DiscoverSsl = true, MachineId = "m1" },
            () => log.Any(l => l.Contains("[ssl-discover]")));
        Assert.Contains("[ssl-discover] เจอ 2 โฮสต์ · เพิ่มใหม่ 1", log.Single(l => l.Contains("[ssl-discover]")));
        var (_, auth, body) = backend.Seen.Single(s => s.Path == "/api/monitors/discover");
        Assert.Equal("Bearer t0k", auth);
        // The exact body is the machine id plus hosts in listing order, lowercase.
        Assert.Equal("{\"machine_id\":\"m1\",\"hosts\":[\"shop.example.com\",\"api.example.com\"]}", body);
    }

    [Fact]
    public async Task Discover_with_error_status_adds_nothing()
    {
        // An error status whose body claims three added must still return 0.
        using var backend = new TestServer(_ => TestServer.Json(500, "{\"added\":3}"));
        Assert.Equal(0, await new IngestClient().DiscoverSslAsync(new AppConfig { BackendUrl = backend.Url, AgentToken = "t" }, new() { "a.example.com" }, CancellationToken.None));
    }
}
