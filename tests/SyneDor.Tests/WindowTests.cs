/*
 * Drives MainForm without UI automation: private fields are read by reflection and buttons are
 * clicked by caption. One test saves edits and reopens the form to check the round trip through
 * config. The other sends one test round to a TestServer.
 */
using System.Reflection;

namespace SyneDor.Tests;

public class WindowTests
{
    /// <summary>
    /// Throws if the field name no longer exists on MainForm.
    /// </summary>
    private static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
    /// <summary>
    /// Flattens nested controls recursively, so buttons inside panels are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    /// <summary>
    /// Single requires exactly one button with that caption.
    /// </summary>
    private static void Click(MainForm form, string text) => All(form).OfType<Button>().Single(b => b.Text == text).PerformClick();

    [Fact]
    public void Save_writes_the_fields_and_a_new_window_shows_them()
    {
        using (var form = new MainForm())
        {
            form.Show();
            Assert.StartsWith("สถานะ service: ", Field<Label>(form, "_status").Text);
            // Line two has a padded host, an "x5432" port and commas in the password; line three
            // has too few fields. The expected result is a trimmed host, port 5432, a password
            // that keeps its commas, the short line dropped, and only the first line primary.
            Field<TextBox>(form, "_pg").Text = "main,127.0.0.1,5432,postgres,postgres,pw\r\nreplica, db2 ,x5432,app,ro,p,a,ss\r\nshort,h,1,db\r\n";
            // Blank lines in the service and process boxes are expected to be dropped.
            Field<TextBox>(form, "_services").Text = "W3SVC\r\n\r\nMSSQLSERVER\r\n";
            Field<TextBox>(form, "_procs").Text = "\r\nnode\r\n";
            Click(form, "บันทึก");
        }
        var c = AppConfig.Load();
        Assert.Equal(new[] { "main", "replica" }, c.Postgres.Select(p => p.Name));
        Assert.Equal(new[] { true, false }, c.Postgres.Select(p => p.Primary));
        Assert.Equal(("db2", 5432, "p,a,ss"), (c.Postgres[1].Host, c.Postgres[1].Port, c.Postgres[1].Password));
        Assert.Equal(new[] { "W3SVC", "MSSQLSERVER" }, c.WatchServices);
        Assert.Equal(new[] { "node" }, c.WatchProcesses);
        using var again = new MainForm();
        // The reloaded text is normalised and joined with Environment.NewLine.
        Assert.Equal("main,127.0.0.1,5432,postgres,postgres,pw" + Environment.NewLine + "replica,db2,5432,app,ro,p,a,ss", Field<TextBox>(again, "_pg").Text);
        Assert.Equal("machine id: " + c.MachineId, Field<Label>(again, "_machineId").Text);
    }

    [Fact]
    public void Test_send_button_posts_once_and_logs_in_the_pane()
    {
        using var backend = new TestServer(_ => TestServer.Json(200, "{}"));
        new AppConfig { BackendUrl = backend.Url, AgentToken = "t0k", DockerEnabled = false }.Save();
        using var form = new MainForm();
        form.Show();
        Click(form, "ทดสอบส่ง 1 รอบ");
        var pane = Field<TextBox>(form, "_log");
        // Waits for either outcome, so a failure shows up in the next assert instead of as a
        // timeout.
        Test.WaitFor(() => pane.Text.Contains("[test] ✅") || pane.Text.Contains("[test] ❌"));
        Assert.Contains("[test] ✅ ส่งสำเร็จ", pane.Text);
        // Single also proves the button posted exactly once.
        Assert.Equal(("/api/metrics/ingest", "Bearer t0k"), (backend.Seen.Single().Path, backend.Seen.Single().Auth));
    }
}
