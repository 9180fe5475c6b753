/*
 * Appends timestamped lines to a daily log file under the data folder and forwards each line to
 * one optional listener. Flat collapses an exception chain into one line.
 */
namespace SyneDor;

/// <summary>log ลงไฟล์ trailing + ส่งให้ UI (ถ้าเปิดอยู่)</summary>
public static class Log
{
    public static string LogDir => Path.Combine(AppConfig.DataDir, "logs");
    /// <summary>
    /// A single delegate, so assigning it replaces any earlier listener.
    /// </summary>
    public static Action<string>? OnLine; // UI ลงมาฟัง
    private static readonly object _lock = new();

    /// <summary>แกะ cause chain (EF/npgsql nest exception ยาว) เป็นบรรทัดเดียว</summary>
    public static string Flat(Exception ex)
    {
        var parts = new List<string>();
        for (var e = ex; e != null; e = e.InnerException) parts.Add(e.Message);
        // Messages run outermost first: an outer "A" wrapping an inner "B" gives "A ← B".
        return string.Join(" ← ", parts);
    }

    public static void Write(string msg)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}";
        try
        {
            // Serializes file appends from concurrent threads.
            lock (_lock)
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, $"agent-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch { /* กัน log พัง */ }
        // Invoked outside the lock. File and listener failures are swallowed, so they never reach
        // the caller.
        try { OnLine?.Invoke(line); } catch { }
    }
}
