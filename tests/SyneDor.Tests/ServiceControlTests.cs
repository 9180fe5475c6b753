/*
 * Walks one service through install, stop, start and uninstall via ServiceControl, checking the
 * returned message and StateText after each step.
 */
namespace SyneDor.Tests;

/// <summary>ผ่าน stubs/sc.exe บน PATH — ต้องเป็น root (Administrator)</summary>
public class ServiceControlTests
{
    [Fact]
    public void Install_stop_start_and_uninstall_drive_the_service()
    {
        Test.NewWorkDir(); // InstallDir = ./SyneDor ใต้ Mono
        // An empty token lets the installed agent run without sending anything.
        new AppConfig { AgentToken = "", AutoUpdate = false }.Save();
        Assert.Equal("ติดตั้ง + เริ่ม service สำเร็จ", ServiceControl.Install());
        Assert.True(File.Exists(AppInfo.InstalledExe));
        Thread.Sleep(2000); // ตัวที่ติดตั้งต้องยังรันอยู่จริง
        Assert.Equal("กำลังทำงาน", ServiceControl.StateText());
        Assert.Equal("สั่ง stop แล้ว", ServiceControl.Stop());
        Assert.Equal("หยุดอยู่", ServiceControl.StateText());
        Assert.Equal("สั่ง start แล้ว", ServiceControl.Start());
        Assert.Equal("กำลังทำงาน", ServiceControl.StateText());
        Assert.Equal("ถอน service แล้ว", ServiceControl.Uninstall());
        Assert.Equal("ยังไม่ติดตั้ง", ServiceControl.StateText());
        // Start on a service that is not installed returns the "not installed" text instead of
        // throwing.
        Assert.Equal("ยังไม่ติดตั้ง", ServiceControl.Start());
    }
}
