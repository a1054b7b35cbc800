/*
 * STAND-IN of the host application's main window, which is not part of this project. It holds
 * only what the skin looks up (see shared/host-form.md): the four tab pages with their controls,
 * the private fields _sync, _lastPeerAt, _pull, _lblSyncBar, _syncBarAddr and _txtAdb, and the
 * methods MergeRemote, RefreshSyncTitle, ApplyDeletes, MergeSent and LayoutData. _sync is a real
 * loopback listener (port from the SKIN_HOST_PORT setting, 8766 when unset); _pull reads rows
 * through the adb named in _txtAdb (stubs/adb, itself a stand-in of the emulator's adb).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public class HostForm : Form
{
    class BigView : Label { }
    class RecordView : ListBox { }

    // Push listener: GET / answers KUAIPI OK; a POST carries tab-separated rows for the form.
    class SyncServer
    {
        public static int ActivePort;
        public bool Running;
        public int Port;
        TcpListener _tcp;
        Thread _tTcp;
        readonly HostForm owner;
        public SyncServer(HostForm owner, int port) { this.owner = owner; Port = port; }
        public void Start()
        {
            _tcp = new TcpListener(IPAddress.Loopback, Port);
            _tcp.Start();
            Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            ActivePort = Port;
            Running = true;
            _tTcp = new Thread(Serve) { IsBackground = true, Name = "sync" };
            _tTcp.Start();
        }
        public void Stop() { Running = false; try { _tcp.Stop(); } catch { } }
        // The listener is read again on every pass, so one swapped in from outside is served too.
        void Serve()
        {
            while (Running)
            {
                TcpListener l = _tcp;
                try { using (TcpClient c = l.AcceptTcpClient()) Handle(c); }
                catch { if (ReferenceEquals(l, _tcp)) Thread.Sleep(50); }
            }
        }
        void Handle(TcpClient c)
        {
            c.ReceiveTimeout = 3000;
            NetworkStream s = c.GetStream();
            string head = ReadHead(s);
            string[] first = head.Split('\n')[0].Trim().Split(' ');
            int length = 0;
            foreach (string line in head.Split('\n'))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(15).Trim(), out length);
            byte[] body = new byte[length];
            for (int got = 0; got < length; )
            {
                int n = s.Read(body, got, length - got);
                if (n <= 0) break;
                got += n;
            }
            string method = first[0], path = first.Length > 1 ? first[1] : "/";
            string answer = "KUAIPI OK";
            int status = 200;
            if (method == "POST")
            {
                List<string[]> rows = Rows(Encoding.UTF8.GetString(body));
                answer = "OK " + rows.Count;
                owner.BeginInvoke((MethodInvoker)delegate { owner.Received(path, rows); });
            }
            else if (method != "GET" || path != "/") { status = 404; answer = "not found"; }
            byte[] text = Encoding.UTF8.GetBytes(answer);
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") +
                "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + text.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(reply, 0, reply.Length);
            s.Write(text, 0, text.Length);
        }
        static string ReadHead(NetworkStream s)
        {
            List<byte> b = new List<byte>();
            while (b.Count < 65536)
            {
                int x = s.ReadByte();
                if (x < 0) break;
                b.Add((byte)x);
                int n = b.Count;
                if (n >= 4 && b[n - 4] == 13 && b[n - 3] == 10 && b[n - 2] == 13 && b[n - 1] == 10) break;
            }
            return Encoding.ASCII.GetString(b.ToArray());
        }
    }

    // Pull from the emulator: while Running, reads the entries file through adb and hands on the
    // rows it has not handed on before.
    class EmulatorPull
    {
        public bool Running;
        public Action<List<string[]>, bool> OnEntries;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 3000 };
        readonly TextBox adb;
        int seen;
        public EmulatorPull(TextBox adb) { this.adb = adb; timer.Tick += delegate { Pull(); }; }
        public void SetRunning(bool on) { Running = on; if (on) { timer.Start(); Pull(); } else timer.Stop(); }
        public void Pull()
        {
            if (!Running || !File.Exists(adb.Text)) return;
            List<string[]> rows;
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(adb.Text, "shell cat /sdcard/entries.tsv")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
                p.Start();
                string all = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(2000) || p.ExitCode != 0) return;
                rows = Rows(all);
            }
            if (seen > rows.Count) seen = 0;
            List<string[]> fresh = rows.GetRange(seen, rows.Count - seen);
            seen = rows.Count;
            Action<List<string[]>, bool> h = OnEntries;
            if (h != null) h(fresh, true);
        }
    }

    static List<string[]> Rows(string text)
    {
        List<string[]> rows = new List<string[]>();
        foreach (string line in text.Split('\n'))
            if (line.Trim().Length > 0) rows.Add(line.TrimEnd('\r').Split('\t'));
        return rows;
    }

    SyncServer _sync;
    DateTime _lastPeerAt = DateTime.MinValue;
    EmulatorPull _pull;
    Label _lblSyncBar;
    string _syncBarAddr = "";
    TextBox _txtAdb;

    readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    readonly Label stat = new Label { Text = "本次新增 0 · 今日新增 0 · 删除 0", AutoSize = true };
    readonly Label shown = new Label { Text = "显示 0 条", AutoSize = true };
    readonly Label[] counters = new Label[4];
    readonly ComboBox cards = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox address = new TextBox { ReadOnly = true };
    readonly DataGridView grid = new DataGridView { AllowUserToAddRows = false, ReadOnly = true };
    readonly List<string[]> pendingRows = new List<string[]>(), pendingDeletes = new List<string[]>(), pendingSent = new List<string[]>();
    int added, deleted;

    public HostForm()
    {
        Text = "直播监测助手";
        ClientSize = new Size(1200, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 24 };
        _lblSyncBar = new Label { Dock = DockStyle.Fill, Text = "同步：启动中" };
        bar.Controls.Add(_lblSyncBar);

        TabPage live = new TabPage("直播监测"), data = new TabPage("用户数据"), conn = new TabPage("连接设置"), note = new TabPage("备忘录");
        tabs.TabPages.AddRange(new[] { live, data, conn, note });
        BuildLive(live); BuildData(data); BuildConn(conn);
        note.Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill });
        Controls.Add(tabs);
        Controls.Add(bar);

        int port;
        if (!int.TryParse(Environment.GetEnvironmentVariable("SKIN_HOST_PORT"), out port)) port = 8766;
        _sync = new SyncServer(this, port);
        try { _sync.Start(); } catch (SocketException e) { _lblSyncBar.Text = "同步：无法监听 " + e.Message; }
        _pull.OnEntries = Pulled;
        RefreshSyncTitle();
        FormClosed += delegate { _sync.Stop(); _pull.SetRunning(false); };
    }

    static void Put(Control parent, Control c, int x, int y, int w, int h) { c.Bounds = new Rectangle(x, y, w, h); parent.Controls.Add(c); }

    void BuildLive(TabPage page)
    {
        Panel root = new Panel { Dock = DockStyle.Fill };
        page.Controls.Add(root);
        Button start = new Button { Text = "开始监测" }, stop = new Button { Text = "停止监测", Enabled = false };
        start.Click += delegate { start.Enabled = false; stop.Enabled = true; };
        stop.Click += delegate { stop.Enabled = false; start.Enabled = true; };
        string[] names = { "模拟演示", "停止演示", "刷新名单", "复制", "置顶", "模拟器直连", "查看日志", "A-", "A+" };
        Put(root, start, 10, 10, 90, 28); Put(root, stop, 110, 10, 90, 28);
        for (int i = 0; i < names.Length; i++) Put(root, new Button { Text = names[i] }, 210 + i * 80, 10, 76, 28);
        Put(root, stat, 10, 50, 400, 20);
        ComboBox day = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 0; i < 3; i++) day.Items.Add(DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd") + " 名单");
        day.SelectedIndex = 0;
        Put(root, day, 10, 80, 160, 24);
        Put(root, new Label { Text = "切换日期选择监测的用户" }, 180, 82, 200, 20);
        Put(root, new CheckBox { Text = "声音提醒", Checked = true }, 400, 80, 100, 24);
        Put(root, new Label { Text = "音量" }, 510, 82, 40, 20);
        Put(root, new TrackBar { Minimum = 0, Maximum = 100, Value = 60, TickStyle = TickStyle.None }, 550, 78, 160, 30);
        Put(root, new Label { Text = "●", ForeColor = Color.Green }, 10, 112, 16, 20);
        Put(root, new Label { Text = "检测所选名单中的用户是否进入直播间" }, 30, 112, 400, 20);
        Put(root, new Label { Text = "日志：暂无" }, 10, 136, 300, 20);
        Put(root, new Label { Text = "提醒功能可能漏报，请以直播间为准" }, 440, 112, 300, 20);
        ListView list = new ListView { View = View.Details };
        foreach (string c in new[] { "排名", "昵称", "账号", "等级", "贡献值", "名单", "时间" }) list.Columns.Add(c, 100);
        Put(root, list, 10, 160, 900, 300);
        Put(root, new Label { Text = "已屏蔽 0 人" }, 10, 470, 300, 20);
        Put(root, new BigView { Text = "" }, 10, 500, 200, 60);
        Put(root, new RecordView(), 10, 570, 900, 80);
    }

    void BuildData(TabPage page)
    {
        Panel top = new Panel { BorderStyle = BorderStyle.FixedSingle };
        Label drop = new Label { Text = "把导出的表格拖到这里", AllowDrop = true, Dock = DockStyle.Fill };
        drop.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        drop.DragDrop += delegate(object s, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            foreach (string f in files) AddRows(Rows(File.ReadAllText(f)), "表格");
        };
        top.Controls.Add(drop);
        Put(page, top, 10, 60, 940, 90);
        Put(page, new Label { Text = "数据明细" }, 10, 10, 100, 20);
        Put(page, new Label { Text = "导入表格" }, 120, 10, 100, 20);
        Put(page, new Label { Text = "搜索" }, 10, 160, 40, 20);
        Put(page, new TextBox(), 50, 158, 200, 24);
        Put(page, new Label { Text = "筛选" }, 260, 160, 40, 20);
        string[] buttons = { "从电脑选择表格", "添加固定提醒", "固定提醒名单", "刷新", "导出", "清空" };
        for (int i = 0; i < buttons.Length; i++) Put(page, new Button { Text = buttons[i] }, 300 + i * 110, 10, 104, 28);
        Put(page, new CheckBox { Text = "日期筛选" }, 300, 158, 90, 24);
        Put(page, new DateTimePicker(), 400, 158, 130, 24);
        Put(page, new CheckBox { Text = "已批作业筛选" }, 540, 158, 120, 24);
        foreach (string c in new[] { "昵称", "账号", "直播间", "作业内容", "已批", "提醒", "日期", "来源", "备注" }) grid.Columns.Add(c, c);
        Put(page, grid, 10, 190, 940, 420);
        Put(page, shown, 10, 620, 300, 20);
        Put(page, new Label { Text = "数据存档：" + Path.Combine(Path.GetTempPath(), "kq4") }, 10, 645, 600, 20);
    }

    void BuildConn(TabPage page)
    {
        Panel counts = new Panel();
        string[] captions = { "已接收手机", "今日", "已接收模拟器", "今日" };
        for (int i = 0; i < 4; i++)
        {
            Put(counts, new Label { Text = captions[i] }, (i % 2) * 200, (i / 2) * 30, 100, 24);
            counters[i] = new Label { Text = "0" };
            Put(counts, counters[i], (i % 2) * 200 + 110, (i / 2) * 30, 60, 24);
        }
        Put(page, counts, 10, 100, 420, 64);
        Put(page, new Label { Text = "手机同步设置" }, 10, 10, 120, 20);
        Put(page, new Label { Text = "模拟器连接" }, 10, 400, 120, 20);
        Put(page, new Label { Text = "等待连接…" }, 10, 40, 300, 20);
        Put(page, new Label { Text = "选择电脑网卡（手机和电脑须在同一网络）" }, 10, 180, 400, 20);
        Put(page, new Label { Text = "手机端填写以下地址" }, 500, 40, 300, 20);
        Put(page, new Label { Text = "最近连接：无" }, 500, 140, 300, 20);
        Put(page, new Label { Text = "手机和电脑连同一个无线网络后，在手机上填写上面的地址。" }, 500, 170, 400, 60);
        Put(page, new Label { Text = "未连接" }, 10, 430, 100, 20);
        Put(page, new Label { Text = "ADB 路径" }, 10, 460, 100, 20);
        Put(page, new Label { Text = "模拟器通过 ADB 反向转发连接电脑端口。" }, 10, 560, 600, 20);
        Put(page, new Label { Text = "PC" }, 900, 10, 30, 20);
        CheckBox pull = new CheckBox { Text = "主动拉取数据" };
        Put(page, pull, 10, 70, 120, 24);
        string[] buttons = { "手动手机IP", "刷新网卡", "复制地址", "连接自检", "重新监听", "修复防火墙", "清空占用", "自动找 ADB", "模拟器内填写地址", "重新连接", "检测模拟器" };
        for (int i = 0; i < buttons.Length; i++) Put(page, new Button { Text = buttons[i] }, 10 + (i % 6) * 130, 240 + (i / 6) * 34, 124, 28);
        foreach (NetworkCard n in NetworkCard.All()) cards.Items.Add(n);
        if (cards.Items.Count > 0) cards.SelectedIndex = 0;
        cards.SelectedIndexChanged += delegate { RefreshSyncTitle(); };
        Put(page, cards, 10, 205, 300, 24);
        Put(page, address, 500, 70, 200, 24);
        _txtAdb = new TextBox { Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb") };
        Put(page, _txtAdb, 10, 485, 600, 24);
        _pull = new EmulatorPull(_txtAdb);
        pull.CheckedChanged += delegate { _pull.SetRunning(pull.Checked); };
    }

    class NetworkCard
    {
        public string Name, Address;
        public override string ToString() { return Name + "  " + Address; }
        public static List<NetworkCard> All()
        {
            List<NetworkCard> l = new List<NetworkCard>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) l.Add(new NetworkCard { Name = ni.Name, Address = a.Address.ToString() });
            }
            catch { }
            if (l.Count == 0) l.Add(new NetworkCard { Name = "lo", Address = IPAddress.Loopback.ToString() });
            return l;
        }
    }

    // A push, a deletion or a sent mark arrives on the listener's thread and is handled here, on
    // the form's thread, through the Fast wrappers.
    void Received(string path, List<string[]> rows)
    {
        _lastPeerAt = DateTime.Now;
        if (path.StartsWith("/delete")) { pendingDeletes.AddRange(rows); Fast.Wrap.Deletes(this); }
        else if (path.StartsWith("/sent")) { pendingSent.AddRange(rows); Fast.Wrap.Sent(this); }
        else { pendingRows.AddRange(rows); Fast.Wrap.Merge(this); }
    }

    void Pulled(List<string[]> rows, bool emulator)
    {
        AddRows(rows, "模拟器");
        Count(2, rows.Count);
    }

    void MergeRemote()
    {
        List<string[]> rows = new List<string[]>(pendingRows);
        pendingRows.Clear();
        AddRows(rows, "手机");
        Count(0, rows.Count);
    }

    void Count(int first, int n)
    {
        counters[first].Text = (int.Parse(counters[first].Text) + n).ToString();
        counters[first + 1].Text = (int.Parse(counters[first + 1].Text) + n).ToString();
        Label last = FindLabel(tabs.TabPages[2], "最近连接");
        if (last != null && n > 0) last.Text = "最近连接：" + (first == 0 ? "手机 " : "模拟器 ") + DateTime.Now.ToString("HH:mm:ss");
    }

    static Label FindLabel(Control root, string key)
    {
        foreach (Control c in root.Controls) if (c is Label && c.Text.StartsWith(key)) return (Label)c;
        return null;
    }

    void AddRows(List<string[]> rows, string source)
    {
        foreach (string[] r in rows)
        {
            object[] cells = new object[grid.Columns.Count];
            for (int i = 0; i < cells.Length; i++) cells[i] = i < r.Length ? r[i] : "";
            if (r.Length < 8) cells[7] = source;
            if (r.Length < 7) cells[6] = DateTime.Today.ToString("yyyy-MM-dd");
            grid.Rows.Add(cells);
        }
        added += rows.Count;
        ShowCounts();
    }

    void ShowCounts()
    {
        stat.Text = "本次新增 " + added + " · 今日新增 " + added + " · 删除 " + deleted;
        shown.Text = "显示 " + grid.Rows.Count + " 条";
    }

    // A deletion or sent row names the account (its first field, or its second when it has more).
    static string Key(string[] r) { return r.Length > 1 ? r[1] : r[0]; }

    void ApplyDeletes()
    {
        foreach (string[] d in pendingDeletes)
            for (int i = grid.Rows.Count - 1; i >= 0; i--)
                if (Equals(grid.Rows[i].Cells[1].Value, Key(d))) { grid.Rows.RemoveAt(i); deleted++; }
        pendingDeletes.Clear();
        ShowCounts();
    }

    void MergeSent()
    {
        foreach (string[] d in pendingSent)
            foreach (DataGridViewRow row in grid.Rows)
                if (Equals(row.Cells[1].Value, Key(d))) row.Cells[4].Value = "是";
        pendingSent.Clear();
    }

    void RefreshSyncTitle()
    {
        NetworkCard card = cards.SelectedItem as NetworkCard;
        string ip = card == null ? IPAddress.Loopback.ToString() : card.Address;
        address.Text = ip + ":" + _sync.Port;
        _syncBarAddr = "手机填写 " + address.Text;
        Text = "直播监测助手 · 同步端口 " + _sync.Port;
    }

    // The last column takes the width that the others leave.
    void LayoutData()
    {
        if (grid.Columns.Count < 9) return;
        int used = 0;
        for (int i = 0; i < 8; i++) if (grid.Columns[i].Visible) used += grid.Columns[i].Width;
        grid.Columns[8].Width = Math.Max(80, grid.ClientSize.Width - used - 2);
    }
}
