// The skin's jobs, run through the example's start (see UiHost) on the host stand-in.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Skin;
using Xunit;
using static UiHost;

/// <summary>
/// The "ui" collection gives every test here the same UiHost fixture, and xUnit runs tests in one
/// collection one after another, so all of them drive a single live form. Whatever one test leaves
/// behind (selected tab, grid rows, memo text, button state) is what the next one starts from.
/// </summary>
[Collection("ui")]
public class SkinTests
{
    readonly UiHost h;
    public SkinTests(UiHost h) { this.h = h; }

    /// <summary>
    /// All walks the form's Controls outside Invoke, so Tabs, Nav and Button are only read inside
    /// h.Ui; each takes the first match in All's depth-first order.
    /// </summary>
    TabControl Tabs { get { return All<TabControl>(h.Form)[0]; } }
    /// <summary>
    /// Selecting the tab happens on the UI thread before the page is handed back, so later lookups
    /// see the page as the shown one.
    /// </summary>
    TabPage Page(int i) { return h.Ui(() => { Tabs.SelectedIndex = i; return Tabs.TabPages[i]; }); }
    NavPanel Nav { get { return All<NavPanel>(h.Form)[0]; } }
    /// <summary>
    /// Matches on the native button's Text, not the skinned control's, and throws if no skinned
    /// button on that page wraps such a button.
    /// </summary>
    SkinButton Button(int page, string text) { return All<SkinButton>(Tabs.TabPages[page]).First(b => b.Target.Text == text); }
    string Post(string path, string body)
    {
        // The port is read at run time from the form's _sync object, so the requests go wherever
        // that object reports it is listening.
        int port = (int)Get(Get(h.Form, "_sync"), "Port");
        // UploadString sends a POST with the body as UTF-8 and returns the response body as a
        // string.
        using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
            return w.UploadString("http://127.0.0.1:" + port + path, body);
    }

    [Fact]
    public void Apply_RestylesTheFormAndBuildsAllFourPages()
    {
        // Waits until the NavPanel has a Snapshot, so the checks below run only after that part of
        // the skin's work has happened.
        h.WaitFor(() => Nav.Snapshot != null);
        h.Ui(() =>
        {
            Assert.Equal(FormBorderStyle.None, h.Form.FormBorderStyle);
            Assert.Single(All<TitleBar>(h.Form));
            // The sync bar label stays on the form, but its parent container must be hidden.
            Assert.False(((Label)Get(h.Form, "_lblSyncBar")).Parent.Visible);
            Assert.Equal(4, All<KpiCard>(Tabs.TabPages[0]).Count);
            Assert.NotNull(Button(0, "开始监测"));
            Assert.NotEmpty(All<SkinGridScroll>(Tabs.TabPages[1]));
            Assert.Single(All<SkinCombo>(Tabs.TabPages[2]));
            Assert.Single(All<SkinMemoScroll>(Tabs.TabPages[3]));
            // MaximizedBounds is protected on Form, so it is read by reflection; maximising must
            // fill the screen's working area rather than cover the taskbar.
            object max = typeof(Form).GetProperty("MaximizedBounds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(h.Form, null);
            Assert.Equal(Screen.FromControl(h.Form).WorkingArea, max);
        });
        string log;
        // Seeking to LogStart keeps only the entries written since this fixture started, and
        // FileShare.ReadWrite lets the file open while the skin may still have it open for
        // writing.
        using (FileStream s = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (StreamReader r = new StreamReader(s)) { s.Seek(h.LogStart, SeekOrigin.Begin); log = r.ReadToEnd(); }
        Assert.Contains("TABS", log);
        // No "Apply:" or "Tick:" entries may appear during a normal start.
        Assert.DoesNotContain("Apply:", log);
        Assert.DoesNotContain("Tick:", log);
        // A form with no tab control, applied twice in a domain of its own (Theme's state is static).
        AppDomain d = AppDomain.CreateDomain("apply", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(SkinTests).Assembly.Location) });
        // ApplyElsewhere is a MarshalByRefObject, so this returns a proxy and Run executes inside
        // domain d, where Theme's static fields start fresh.
        string[] again = ((ApplyElsewhere)d.CreateInstanceAndUnwrap(typeof(ApplyElsewhere).Assembly.FullName, typeof(ApplyElsewhere).FullName)).Run();
        Assert.DoesNotContain("Apply:", again[0]);
        // Exactly one log line may carry the probe exception, so after two Apply calls a UI thread
        // exception is logged once, not twice.
        Assert.Single(again[0].Split('\n'), l => l.Contains(" UI:System.Exception: probe"));
        // The timer captured after the first Apply must be stopped once Apply runs again.
        Assert.Equal("False", again[1]);
        // The audit's last row for the lone skinned button, whose native button has no click
        // handler.
        Assert.Equal("TOTAL=1 MISSING=1", again[2]);
    }

    [Fact]
    public void ButtonAudit_ReportsButtonsByTheirNativeClickHandlers()
    {
        // The fixture's Apply wrote this file under the temp kq4 folder before any test ran.
        string[] rows = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "kq4", "button-audit.txt"));
        // BOUND and CHECK are the audit's row prefixes; the test expects 开始监测 under BOUND and 模拟演示
        // under CHECK.
        Assert.Contains("BOUND 开始监测", rows);
        Assert.Contains("CHECK 模拟演示", rows);
    }

    [Fact]
    public void SkinButton_RunsTheNativeButton_AndTheKpiCardFollows()
    {
        Page(0);
        KpiCard k4 = h.Ui(() => All<KpiCard>(Tabs.TabPages[0]).First(k => k.Caption == "监测状态"));
        SkinButton start = h.Ui(() => Button(0, "开始监测")), stop = h.Ui(() => Button(0, "停止监测"));
        // Space on the skinned button must click the native one, the same way a mouse click would.
        h.Ui(() => Call(start, "OnKeyDown", new KeyEventArgs(Keys.Space)));
        h.WaitFor(() => k4.Value == "运行中");
        // The native buttons swap immediately: start is disabled and stop is enabled.
        Assert.True(h.Ui(() => !start.Target.Enabled && stop.Target.Enabled));
        // The skinned button's own Enabled follows its target only later, so it is polled rather
        // than asserted.
        h.WaitFor(() => !start.Enabled);
        h.Ui(() => Call(stop, "OnClick", EventArgs.Empty));
        h.WaitFor(() => k4.Value == "待机");
        // A click on a skinned button whose native button is disabled does nothing.
        h.Ui(() => Call(stop, "OnClick", EventArgs.Empty));
        // The second click on stop changed nothing: start is still enabled and stop still
        // disabled.
        Assert.True(h.Ui(() => start.Target.Enabled && !stop.Target.Enabled));
    }

    [Fact]
    public void SkinCombo_ChoosingAnItemSetsTheNativeCombo()
    {
        Page(0);
        SkinCombo combo = h.Ui(() => All<SkinCombo>(Tabs.TabPages[0])[0]);
        // F4 opens the skinned combo's popup, which is read from its private popup field.
        h.Ui(() => Call(combo, "OnKeyDown", new KeyEventArgs(Keys.F4)));
        ToolStripDropDown popup = h.Ui(() => (ToolStripDropDown)Get(combo, "popup"));
        // The popup holds one item per entry in the native combo, three here.
        Assert.Equal(3, h.Ui(() => popup.Items.Count));
        // Clicking item 2 writes SelectedIndex 2 through to the native combo, and the skinned text
        // then shows that item.
        h.Ui(() => { popup.Items[2].PerformClick(); popup.Close(); });
        Assert.Equal(2, h.Ui(() => combo.Target.SelectedIndex));
        Assert.Equal(h.Ui(() => combo.Target.Items[2].ToString()), h.Ui(() => combo.Text));
        // Up moves the selection back one, from 2 to 1.
        h.Ui(() => Call(combo, "OnKeyDown", new KeyEventArgs(Keys.Up)));
        Assert.Equal(1, h.Ui(() => combo.Target.SelectedIndex));
    }

    [Fact]
    public void SkinSlider_MouseKeysAndWheelSetTheTrackBar()
    {
        Page(0);
        SkinSlider s = h.Ui(() => All<SkinSlider>(Tabs.TabPages[0])[0]);
        // A press and release past the right edge clamps the track bar to 100.
        h.Ui(() => { Call(s, "OnMouseDown", Mouse(s.Width + 50, 5)); Call(s, "OnMouseUp", Mouse(s.Width + 50, 5)); });
        Assert.Equal(100, h.Ui(() => s.Target.Value));
        // The offsets leave 8 px on each side; with a width of 216 the press is at x 58 and the
        // release at x 108, the middle of the track, which must give 50.
        h.Ui(() => Call(s, "OnMouseDown", Mouse(8 + (s.Width - 16) / 4, 5)));
        h.Ui(() => Call(s, "OnMouseMove", Mouse(8 + (s.Width - 16) / 2, 5)));
        h.Ui(() => Call(s, "OnMouseUp", Mouse(8 + (s.Width - 16) / 2, 5)));
        Assert.Equal(50, h.Ui(() => s.Target.Value));
        // Left and then one wheel notch down each lower the value by one, so 50 becomes 48.
        h.Ui(() => Call(s, "OnKeyDown", new KeyEventArgs(Keys.Left)));
        h.Ui(() => Call(s, "OnMouseWheel", Mouse(0, 0, 0, -120)));
        Assert.Equal(48, h.Ui(() => s.Target.Value));
    }

    [Fact]
    public void SkinMemoScroll_ShowsOnOverflowAndScrollsTheMemo()
    {
        TabPage page = Page(3);
        TextBox memo = h.Ui(() => All<TextBox>(page)[0]);
        SkinMemoScroll bar = h.Ui(() => All<SkinMemoScroll>(page)[0]);
        // Renders the bar to a bitmap and compares its centre pixel with BackColor; the result is
        // true once anything is painted across the middle of the bar.
        Func<bool> drawn = () => { using (Bitmap b = new Bitmap(bar.Width, bar.Height)) { bar.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); return b.GetPixel(bar.Width / 2, bar.Height / 2).ToArgb() != bar.BackColor.ToArgb(); } };
        h.Ui(() => { memo.Text = "短"; });
        // With one short line the bar is already placed flush with the memo's right edge and at
        // its full height, yet nothing is painted on it.
        Assert.True(h.Ui(() => bar.Visible && bar.Right == memo.Right && bar.Height == memo.Height && !drawn()));
        h.Ui(() => { memo.Text = string.Join("\r\n", Enumerable.Range(1, 200).Select(i => "第 " + i + " 行")); memo.SelectionStart = 0; memo.ScrollToCaret(); });
        h.WaitFor(drawn);
        // TopLine is a non-public property of the bar and reports the memo's first visible line.
        Func<int> top = () => (int)bar.GetType().GetProperty("TopLine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(bar, null);
        // A delta of -120 is one notch down, which must move TopLine above 0.
        h.Ui(() => Call(bar, "OnMouseWheel", Mouse(2, 2, 0, -120)));
        int afterWheel = h.Ui(top);
        Assert.True(afterWheel > 0);
        // A press near the bottom of the bar, below the thumb, must scroll further down than the
        // wheel did.
        h.Ui(() => Call(bar, "OnMouseDown", Mouse(2, bar.Height - 4)));
        int afterClick = h.Ui(top);
        Assert.True(afterClick > afterWheel);
        // With the caret at the end, the wheel up and a click above the thumb still scroll up.
        int atEnd = h.Ui(() => { memo.SelectionStart = memo.TextLength; memo.ScrollToCaret(); return top(); });
        h.Ui(() => Call(bar, "OnMouseWheel", Mouse(2, 2, 0, 120)));
        int upWheel = h.Ui(top);
        Assert.True(upWheel < atEnd);
        h.Ui(() => Call(bar, "OnMouseDown", Mouse(2, 4)));
        Assert.True(h.Ui(top) < upWheel);
        // Empties the memo so the shared form does not keep 200 lines for later tests.
        h.Ui(() => { memo.Text = ""; });
    }

    [Fact]
    public void PageStyles_CollapsingOneSiblingStillReachesTheNext()
    {
        h.Ui(() =>
        {
            // The two labels share one parent, so collapsing the first must not stop HideText from
            // reaching the second.
            Label a = new Label { Text = "数据明细" }, b = new Label { Text = "导入表格" }, pc = new Label { Text = "PC" }, bright = new Label { BackColor = Color.White };
            Panel p = new Panel(), q = new Panel();
            p.Controls.AddRange(new Control[] { a, b });
            q.Controls.AddRange(new Control[] { pc, bright });
            // PageStyles and Slot are fetched by name from the skin assembly and called by
            // reflection.
            Type styles = typeof(NavPanel).Assembly.GetType("Skin.PageStyles");
            styles.GetMethod("HideText", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { p, new[] { "数据明细", "导入表格" } });
            Assert.Equal(new Size(1, 1), b.Size);
            // FixConn takes a List of Slot, so an empty one is built through MakeGenericType.
            object slots = Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(typeof(NavPanel).Assembly.GetType("Skin.Slot")));
            styles.GetMethod("FixConn", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { q, slots });
            // The PC label is collapsed to 1×1 and the white label is recoloured to C.Card.
            Assert.Equal(new Size(1, 1), pc.Size);
            Assert.Equal(C.Card, bright.BackColor);
        });
    }

    [Fact]
    public void NavPanel_ClickSelectsThePage_AndTheStatusOpensTheConnectionPage()
    {
        Page(0);
        NavPanel nav = h.Ui(() => Nav);
        // The y value works out to 182, a point the test expects to select the tab at index 3.
        h.Ui(() => Call(nav, "OnMouseClick", Mouse(40, 24 + 3 * 46 + 20)));
        Assert.Equal(3, h.Ui(() => Tabs.SelectedIndex));
        // A click 40 px above the nav's bottom lands on the status, which opens tab 2.
        h.Ui(() => Call(nav, "OnMouseClick", Mouse(40, nav.Height - 40)));
        Assert.Equal(2, h.Ui(() => Tabs.SelectedIndex));
    }

    [Fact]
    public void TitleBar_ShowsTheTitle_AndDraggingMovesTheForm()
    {
        TitleBar bar = h.Ui(() => All<TitleBar>(h.Form)[0]);
        // The title bar's text must contain 同步端口.
        Assert.Contains("同步端口", h.Ui(() => bar.Text));
        Point before = h.Ui(() => h.Form.Location);
        // Dragging from (300, 20) to (330, 35) is a move of 30 by 15, and the form must move by
        // exactly that.
        h.Ui(() => { Call(bar, "OnMouseDown", Mouse(300, 20)); Call(bar, "OnMouseMove", Mouse(330, 35)); Call(bar, "OnMouseUp", Mouse(330, 35)); });
        Assert.Equal(new Point(before.X + 30, before.Y + 15), h.Ui(() => h.Form.Location));
    }

    [Fact]
    public void FastLayout_OnResizeFillsTheLastGridColumn()
    {
        DataGridView grid = h.Ui(() => All<DataGridView>(Tabs.TabPages[1])[0]);
        // Narrowing the last column and then the form fires Resize, which runs Fast.Layout.Run;
        // that must widen column 8 again.
        h.Ui(() => { grid.Columns[8].Width = 10; h.Form.Width -= 20; });
        Assert.True(h.Ui(() => grid.Columns[8].Width) > 10);
        // Puts the form back to its width for later tests.
        h.Ui(() => { h.Form.Width += 20; });
    }

    [Fact]
    public void Sync_PushesAndPullsReachTheGrid_AndTheNavShowsTheConnection()
    {
        NavPanel nav = h.Ui(() => Nav);
        DataGridView grid = h.Ui(() => All<DataGridView>(Tabs.TabPages[1])[0]);
        h.WaitFor(() => nav.Snapshot != null && nav.Snapshot.Emulator == "模拟器 · 已连接", 20);
        Assert.Equal("软件 · 监听中 / 待同步", h.Ui(() => nav.Snapshot.Software));
        h.WaitFor(() => nav.Snapshot.Detail.Contains("本机推送端点可访问：" + Get(Get(h.Form, "_sync"), "Port")));
        int rows = h.Ui(() => grid.Rows.Count);
        // Each body line holds three tab-separated fields, and the reply reports how many rows
        // were taken, here 2.
        Assert.Equal("OK 2", Post("/", "用户甲\tacc-a\t直播间 1\n用户乙\tacc-b\t直播间 2\n"));
        h.WaitFor(() => nav.Snapshot.Software == "软件 · 同步活跃");
        Assert.Equal(rows + 2, h.Ui(() => grid.Rows.Count));
        // Marking acc-a as sent sets cell 4 of the first pushed row, at index rows, to 是.
        Post("/sent", "acc-a\n");
        h.WaitFor(() => Equals(grid.Rows[rows].Cells[4].Value, "是"));
        // Deleting acc-b removes its row and raises the 删除 card to 1.
        Post("/delete", "acc-b\n");
        h.WaitFor(() => grid.Rows.Count == rows + 1);
        KpiCard deleted = h.Ui(() => All<KpiCard>(Tabs.TabPages[0]).First(k => k.Caption == "删除"));
        h.WaitFor(() => deleted.Value == "1");
        // The pull starts from the skinned 主动拉取数据 check box.
        Page(2);
        // The check box acts on mouse up, so OnMouseUp alone starts the pull.
        h.Ui(() => Call(All<SkinCheck>(Tabs.TabPages[2]).First(c => c.Target.Text == "主动拉取数据"), "OnMouseUp", Mouse(5, 5)));
        h.WaitFor(() => nav.Snapshot.Detail.Contains("模拟器拉取 2 条"), 20);
        // The delete left rows + 1, and the pull adds 2, giving rows + 3.
        Assert.Equal(rows + 3, h.Ui(() => grid.Rows.Count));
    }

    [Fact]
    public void ConnectionRules_OnlyEmulatorsCountAndOnlyRecentSyncIsActive()
    {
        // A bare device serial does not count as an emulator, so no device is reported.
        Assert.Equal("未发现设备", ConnectionMonitor.DescribeAdb("List of devices attached\nR58M123ABC\tdevice\n"));
        Assert.Equal("已连接", ConnectionMonitor.DescribeAdb("List of devices attached\n127.0.0.1:5555\tdevice\n"));
        // When one emulator is offline and another unauthorized, 待授权 wins.
        Assert.Equal("待授权", ConnectionMonitor.DescribeAdb("emulator-5554\toffline\nemulator-5556\tunauthorized\n"));
        // The daemon's start line is skipped, and an offline localhost entry gives 设备离线.
        Assert.Equal("设备离线", ConnectionMonitor.DescribeAdb("* daemon started\nlocalhost:5555\toffline\n"));
        DateTime now = DateTime.Now;
        // The first flag false gives 状态不可用 before anything else is looked at; the second flag
        // false gives 未监听.
        Assert.Equal("软件 · 状态不可用", ConnectionMonitor.DescribeSoftware(false, true, now, now));
        Assert.Equal("软件 · 未监听", ConnectionMonitor.DescribeSoftware(true, false, now, now));
        // A sync 10 s ago counts as active, one 45 s ago does not, and neither does a time in the
        // future.
        Assert.Equal("软件 · 同步活跃", ConnectionMonitor.DescribeSoftware(true, true, now.AddSeconds(-10), now));
        Assert.Equal("软件 · 监听中 / 待同步", ConnectionMonitor.DescribeSoftware(true, true, now.AddSeconds(-45), now));
        Assert.Equal("软件 · 监听中 / 待同步", ConnectionMonitor.DescribeSoftware(true, true, now.AddSeconds(10), now));
        // A pull 5 s ago is enough for 同步活跃 even with no push ever, unless the third flag is
        // false.
        Assert.Equal("软件 · 同步活跃", ConnectionMonitor.DescribeWithPull(true, false, true, DateTime.MinValue, now.AddSeconds(-5), now));
        Assert.Equal("软件 · 未监听", ConnectionMonitor.DescribeWithPull(true, false, false, DateTime.MinValue, now.AddSeconds(-5), now));
    }
}

// Applies the skin to a form with no tab control, twice, on a UI thread of this domain, logging
// aside; gives the log, whether the first timer still runs, and the button audit's last row (the
// fixture's audit is put back).
public class ApplyElsewhere : MarshalByRefObject
{
    public string[] Run()
    {
        string log = Path.Combine(Path.GetTempPath(), "apply-" + Guid.NewGuid().ToString("N") + ".log"), audit = Path.Combine(Path.GetTempPath(), "kq4", "button-audit.txt");
        // The fixture's audit file is kept here and written back in the finally, whatever Run
        // does.
        byte[] kept = File.ReadAllBytes(audit);
        string[] r = null;
        System.Threading.Thread th = new System.Threading.Thread(() =>
        {
            // Points Theme's static log path at a fresh temp file, so this domain's log holds only
            // this run.
            typeof(Theme).GetField("logPath", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, log);
            // Deleting the audit first means any row read later was written by this run.
            File.Delete(audit);
            Form f = new Form();
            f.Controls.Add(new SkinButton(new Button { Text = "按钮" }, "s", C.Card));
            Theme.Apply(f);
            // The timer is read after the first Apply so its state can be checked once the second
            // Apply has run.
            Timer first = (Timer)typeof(Theme).GetField("timer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            Theme.Apply(f);
            // Raises Application.ThreadException as if an exception escaped the UI thread.
            Application.OnThreadException(new Exception("probe"));
            r = new[] { File.ReadAllText(log), first.Enabled.ToString(), File.Exists(audit) ? File.ReadAllLines(audit).Last() : "" };
            f.Dispose();
        });
        // WinForms needs a single-threaded apartment; Join waits until the results are in r.
        try { th.SetApartmentState(System.Threading.ApartmentState.STA); th.Start(); th.Join(); }
        finally { File.WriteAllBytes(audit, kept); }
        return r;
    }
}
