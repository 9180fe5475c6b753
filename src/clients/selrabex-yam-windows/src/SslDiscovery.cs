/*
 * Collects HTTPS host names from IIS site bindings by running appcmd list site and parsing its
 * text output. Hosts are lowercased and de-duplicated without regard to case. Localhost, IPv4
 * literals, wildcards, some prefixes and staging-like names are dropped. A missing appcmd gives an
 * empty list, and other failures are logged before the hosts gathered so far are returned.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SyneDor;

// ค้นหาโดเมนสำหรับ SSL — ดึงโดเมน production จากการตั้งค่าเว็บเซิร์ฟเวอร์เอง
// (ไม่ต้องให้ลูกค้าพิมพ์ทีละเว็บ)
public static class SslDiscovery
{
    // IIS: host ของ binding https จาก %WINDIR%\System32\inetsrv\appcmd.exe list site
    public static List<string> IisHttpsHosts()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var appcmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32", "inetsrv", "appcmd.exe");
            if (!File.Exists(appcmd)) return new List<string>();
            var psi = new ProcessStartInfo(appcmd, "list site") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10_000);
            foreach (Match m in Regex.Matches(outp, @"https/[^:]+:\d+:([^,)\s]+)"))
            {
                var h = m.Groups[1].Value.Trim().ToLowerInvariant();
                if (h.Length == 0 || h == "localhost" || h.EndsWith(".localhost")) continue;
                if (Regex.IsMatch(h, @"^\d{1,3}(\.\d{1,3}){3}$") || h.StartsWith("*.") || h.StartsWith("www.") || h.StartsWith("ipv4.") || h.StartsWith("webmail.")) continue;
                // The word must stand as a whole label part. "api-dev.example.com" is dropped, but
                // "devices.example.com" is kept because "dev" is followed by "i".
                if (Regex.IsMatch(h, @"(^|[.-])(dev|staging|stg|uat|test|sandbox|demo|beta)([.-]|$)")) continue; // staging/dev → ตัดทิ้ง
                set.Add(h);
            }
        }
        catch (Exception e) { Log.Write("[ssl-discover] " + e.Message); }
        return set.ToList();
    }
}
