namespace SyneDor;

/// <summary>member ของ .NET 5+ ที่ net48 ไม่มี — ให้โค้ดเดิมเรียกได้ตามที่เขียนไว้</summary>
internal static class Net48Compat
{
    /// <summary>
    /// Extension blocks add static members to these types, so call sites written for newer .NET
    /// compile unchanged on net48.
    /// </summary>
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
    extension(Environment)
    {
        // path ของ SyneDor.exe เอง (ใต้ Mono process คือ mono, ใต้ test host คือ testhost)
        public static string? ProcessPath => typeof(Net48Compat).Assembly.Location;
    }
    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }
    extension(HttpContent content)
    {
        // The token is accepted but not passed on, so cancellation cannot interrupt this read.
        public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync();
    }
    extension(HttpClient http)
    {
        public Task<Stream> GetStreamAsync(string? url, CancellationToken ct) => http.GetStreamAsync(url);
    }
    extension(Stream s)
    {
        public Task CopyToAsync(Stream dest, CancellationToken ct) => s.CopyToAsync(dest, 81920, ct);
    }
}
