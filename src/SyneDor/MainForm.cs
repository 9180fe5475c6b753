/*
 * Settings window for the agent, with controls stacked in one column. LoadForm fills the controls
 * from the saved config, and BuildFromForm turns them back into a config that SaveForm writes.
 * Buttons save, run one test collect-and-send, or hand service actions to ServiceControl and show
 * the returned text through Info. Log lines from any thread are appended to the log box through
 * Log.OnLine.
 */
namespace SyneDor;

/// <summary>หน้าตั้งค่า agent</summary>
public class MainForm : Form
{
    private readonly TextBox _backend = new(), _token = new(), _host = new();
    private readonly NumericUpDown _interval = new();
    private readonly Label _machineId = new();
    private readonly TextBox _pg = new();            // บรรทัดละ name,host,port,db,user,pass (primary ก่อนสุด)
    private readonly TextBox _services = new(), _procs = new();
    private readonly CheckBox _docker = new(), _autoUpdate = new(), _discoverSsl = new();
    private readonly Label _status = new();
    private readonly TextBox _log = new();

    public MainForm()
    {
        Text = "SyneDor " + AppInfo.Version;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.0f);
        AutoScaleMode = AutoScaleMode.Dpi; // สเกลตาม DPI
        ClientSize = new Size(660, 860);
        MinimumSize = new Size(560, 640);

        // ── คอลัมน์เดียว เรียงแถวลงล่าง ──
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14) };
        root.AutoScroll = false;
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(root);

        PutLabel("Backend URL"); PutField(_backend);
        PutLabel("Agent Token (WRITE — pssyam_…)"); PutField(_token);
        PutLabel("ชื่อเครื่อง (แสดงใน dashboard)"); PutField(_host);
        // The 5–3600 range matches the worker's 5-second floor, and LoadForm clamps stored values
        // into it.
        PutLabel("ส่งทุกกี่วินาที"); _interval.Minimum = 5; _interval.Maximum = 3600; _interval.Width = 90;
        _machineId.AutoSize = true; _machineId.ForeColor = Color.Gray; _machineId.Anchor = AnchorStyles.Left;
        var row1 = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row1.Controls.Add(_interval);
        row1.Controls.Add(_machineId); _machineId.Margin = new Padding(14, 6, 0, 0);
        PutField(row1);

        PutLabel("Postgres ที่จะเฝ้า — บรรทัดละ:  name,host,port,db,user,password  (บรรทัดแรก = instance หลัก รายงาน RAM)");
        // Passing a height makes PutField give this row a fixed, absolute size.
        _pg.Multiline = true; _pg.ScrollBars = ScrollBars.Vertical; PutField(_pg, 64);

        PutLabel("Windows services ที่จะเฝ้า (บรรทัดละชื่อ service)");
        _services.Multiline = true; _services.ScrollBars = ScrollBars.Vertical; PutField(_services, 54);

        PutLabel("Process ที่จะเฝ้า (บรรทัดละชื่อ เช่น node, nginx)");
        _procs.Multiline = true; _procs.ScrollBars = ScrollBars.Vertical; PutField(_procs, 48);

        _docker.Text = "เฝ้า Docker containers"; _docker.AutoSize = true; _docker.Margin = new Padding(2, 6, 16, 2);
        _autoUpdate.Text = "Auto-update จาก hub"; _autoUpdate.AutoSize = true; _autoUpdate.Margin = new Padding(2, 6, 16, 2);
        _discoverSsl.Text = "ค้นหา SSL จาก IIS → สร้าง CERT monitor"; _discoverSsl.AutoSize = true; _discoverSsl.Margin = new Padding(2, 6, 16, 2);
        var row2 = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        row2.Controls.Add(_docker);
        row2.Controls.Add(_autoUpdate);
        row2.Controls.Add(_discoverSsl);
        root.Controls.Add(row2);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // ปุ่ม
        var rowBtns = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
        PutButton("บันทึก", (_, _) => { SaveForm(); Info("บันทึกแล้ว"); });
        PutButton("ทดสอบส่ง 1 รอบ", async (_, _) => await TestOnce());
        // Saves first, so the installed service reads the fields as currently shown.
        PutButton("ติดตั้ง service", (_, _) => { SaveForm(); Info(ServiceControl.Install()); RefreshStatus(); });
        PutButton("ถอน service", (_, _) => { Info(ServiceControl.Uninstall()); RefreshStatus(); });
        PutButton("Start", (_, _) => { Info(ServiceControl.Start()); RefreshStatus(); });
        PutButton("Stop", (_, _) => { Info(ServiceControl.Stop()); RefreshStatus(); });
        root.Controls.Add(rowBtns);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // ── สถานะ ——
        _status.AutoSize = true; _status.ForeColor = Color.SteelBlue; _status.Margin = new Padding(2, 8, 2, 4);
        root.Controls.Add(_status);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // ── log ——
        PutLabel("Log");
        _log.Multiline = true; _log.ReadOnly = true; _log.ScrollBars = ScrollBars.Vertical;
        _log.BackColor = Color.FromArgb(20, 24, 34); _log.ForeColor = Color.Gainsboro;
        _log.Dock = DockStyle.Fill; _log.Margin = new Padding(2, 0, 2, 2);
        root.Controls.Add(_log);
        // The log box's row takes whatever height the auto-sized rows above leave.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // BeginInvoke posts the append to the UI thread, since Write also runs on other threads
        // such as the test's Task.Run. Exceptions, for example when the window handle no longer
        // exists, are swallowed.
        Log.OnLine = line => { try { BeginInvoke(new Action(() => { _log.AppendText(line + Environment.NewLine); })); } catch { } };
        LoadForm();
        RefreshStatus();

        void PutLabel(string text)
        {
            var label = new Label { Text = text, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(2, 8, 2, 1) };
            root.Controls.Add(label);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        void PutField(Control c, int height = 0)
        {
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(2, 0, 2, 2);
            if (height > 0)
            {
                c.Height = height;
                c.MinimumSize = new Size(0, height);
            }
            root.Controls.Add(c);
            // Without a height the row is AutoSize, and the 0 passed as its height has no effect.
            root.RowStyles.Add(new RowStyle(height > 0 ? SizeType.Absolute : SizeType.AutoSize, height));
        }

        Button PutButton(string t, EventHandler onClick)
        {
            var btn = new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2), Padding = new Padding(6, 2, 6, 2) };
            btn.Click += onClick;
            rowBtns.Controls.Add(btn);
            return btn;
        }
    }

    private void LoadForm()
    {
        var c = AppConfig.Load();
        _backend.Text = c.BackendUrl; _token.Text = c.AgentToken; _host.Text = c.HostName;
        // NumericUpDown throws if Value is outside Minimum–Maximum, so a stored 2 shows as 5 and
        // 9000 as 3600.
        _interval.Value = Math.Clamp(c.IntervalSeconds, 5, 3600);
        _machineId.Text = "machine id: " + c.MachineId;
        // Written in the same name,host,port,db,user,password order that BuildFromForm parses.
        _pg.Text = string.Join(Environment.NewLine, c.Postgres.Select(p => $"{p.Name},{p.Host},{p.Port},{p.Db},{p.User},{p.Password}"));
        _services.Text = string.Join(Environment.NewLine, c.WatchServices);
        _procs.Text = string.Join(Environment.NewLine, c.WatchProcesses);
        _docker.Checked = c.DockerEnabled; _autoUpdate.Checked = c.AutoUpdate; _discoverSsl.Checked = c.DiscoverSsl;
    }

    private AppConfig BuildFromForm()
    {
        // Starts from the stored config, so settings without a control, such as MachineId and the
        // update and discovery intervals, keep their saved values.
        var c = AppConfig.Load();
        c.BackendUrl = _backend.Text.Trim();
        c.AgentToken = _token.Text.Trim();
        // A blank host name falls back to the machine name.
        c.HostName = string.IsNullOrWhiteSpace(_host.Text) ? Environment.MachineName : _host.Text.Trim();
        c.IntervalSeconds = (int)_interval.Value;
        c.DockerEnabled = _docker.Checked; c.AutoUpdate = _autoUpdate.Checked; c.DiscoverSsl = _discoverSsl.Checked;
        c.Postgres = new();
        var first = true;
        // Lines are trimmed and blank ones skipped. Only the first accepted line is marked
        // Primary.
        foreach (var line in _pg.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var f = line.Split(',');
            // Lines with fewer than six fields are dropped without a message and don't use up the
            // Primary slot.
            if (f.Length < 6) continue;
            // A port that doesn't parse becomes 5432. Everything after the fifth comma is the
            // password, so "main,db1,5432,postgres,app,a,b" gives the password "a,b"; the other
            // fields can't contain commas.
            c.Postgres.Add(new PgInstance { Name = f[0].Trim(), Host = f[1].Trim(), Port = int.TryParse(f[2].Trim(), out var p) ? p : 5432,
                Db = f[3].Trim(), User = f[4].Trim(), Password = string.Join(",", f.Skip(5)).Trim(), Primary = first });
            first = false;
        }
        c.WatchServices = _services.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        c.WatchProcesses = _procs.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        return c;
    }

    private void SaveForm() => BuildFromForm().Save();

    /// <summary>
    /// Saves the form, then reloads it, so the test uses the config exactly as written to the file.
    /// </summary>
    private async Task TestOnce()
    {
        SaveForm();
        var c = AppConfig.Load();
        Log.Write("[test] เก็บ + ส่ง 1 รอบ…");
        // Runs on the thread pool, so collecting and sending don't block the UI thread.
        await Task.Run(async () =>
        {
            try
            {
                var collector = new MetricsCollector();
                // Calls Cpu() and waits 600 ms before collecting, the same way the worker primes
                // its collector before the first Collect.
                collector.Cpu(); await Task.Delay(600);
                var payload = collector.Collect(c);
                // With CancellationToken.None, the send runs until it completes or hits the
                // client's 20-second timeout.
                var ok = await new IngestClient().SendAsync(c, payload, CancellationToken.None);
                Log.Write(ok ? "[test] ✅ ส่งสำเร็จ" : "[test] ❌ ส่งไม่สำเร็จ (ดู log ด้านบน)");
            }
            catch (Exception ex) { Log.Write("[test] error: " + ex.Message); }
        });
    }

    private void RefreshStatus() => _status.Text = "สถานะ service: " + ServiceControl.StateText();
    private void Info(string m) { _status.Text = m; Log.Write("[ui] " + m); }
}
