namespace SyneDor;

/// <summary>แทนตัวที่ .NET 6+ generate ให้ — net48 ต้องเขียนเอง</summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Visual styles and the text-rendering default must be set before any form or control is
    /// created.
    /// </summary>
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
