/*
 * Shared Windows Forms pieces that restyle menus, let a borderless form resize from its edges, and
 * draw two custom controls. The hit-test hook watches an existing form's handle, so the form's
 * handle must exist when it is attached. The date selector stores no date of its own: it reads
 * from and writes to a wrapped DateTimePicker, and repaints only when Sync copies that picker's
 * value and enabled state. The connection status holder is plain data with placeholder values
 * until its fields are replaced.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Skin {
/// <summary>
/// The drop-down background and all three image-margin stops use the same colour, so the icon
/// margin blends into the menu instead of showing a gradient strip.
/// </summary>
internal class WorkspaceMenuColors : ProfessionalColorTable {
    public override Color ToolStripDropDownBackground { get { return C.CardHi; } }
    public override Color ImageMarginGradientBegin { get { return C.CardHi; } }
    public override Color ImageMarginGradientMiddle { get { return C.CardHi; } }
    public override Color ImageMarginGradientEnd { get { return C.CardHi; } }
    public override Color MenuItemSelected { get { return C.Sel; } }
    public override Color MenuItemBorder { get { return C.GoldDeep; } }
    public override Color MenuBorder { get { return C.Line; } }
    public override Color CheckBackground { get { return C.Sel; } }
    public override Color CheckSelectedBackground { get { return C.Sel; } }
}
/// <summary>
/// Subclasses the form's existing window handle, so it must be created after that handle exists.
/// </summary>
internal class ChromeResize : NativeWindow {
    readonly Form owner;
    public ChromeResize(Form form) { owner=form; AssignHandle(form.Handle); }
    protected override void WndProc(ref Message m) {
        // The default handling runs first; its answer is replaced only near an edge, so the
        // caption, client and other areas keep their normal hit-test results.
        base.WndProc(ref m);
        // 0x84 is WM_NCHITTEST. Maximized or minimized windows are skipped so they cannot be
        // resized from the edge.
        if(m.Msg!=0x84 || owner.WindowState!=FormWindowState.Normal) return;
        // The screen point is packed as two signed 16-bit values, and casting to short keeps
        // negative coordinates from monitors left of or above the primary one.
        long v=m.LParam.ToInt64(); Point p=owner.PointToClient(new Point((short)(v&0xffff),(short)((v>>16)&0xffff)));
        bool l=p.X<6,r=p.X>=owner.ClientSize.Width-6,t=p.Y<6,b=p.Y>=owner.ClientSize.Height-6;
        // Corners are tested before plain edges. For example, with an 800-pixel-wide client, X=797
        // and Y=3 set r and t, giving 14 (top-right). A point in neither band gives 0 and leaves
        // the default result.
        int hit=t?(l?13:r?14:12):b?(l?16:r?17:15):l?10:r?11:0;
        if(hit!=0) m.Result=new System.IntPtr(hit);
    }
}
internal class EmptyState : Control {
    public string Heading, Detail;
    public EmptyState(string heading,string detail) {
        Heading=heading; Detail=detail; TabStop=false; BackColor=C.Card;
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        AccessibleRole=AccessibleRole.StaticText; AccessibleName=heading+"。"+detail;
    }
    /// <summary>
    /// Answering the hit test with -1 (HTTRANSPARENT) lets clicks fall through to the window
    /// beneath the placeholder.
    /// </summary>
    protected override void WndProc(ref Message m) { if(m.Msg==0x0084) m.Result=new System.IntPtr(-1); else base.WndProc(ref m); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(C.Card);
        // The vertical anchor sits a little above centre but never above 32 pixels. For example, a
        // height of 200 gives max(32, 76) = 76. Text widths are clamped to at least 1 so a very
        // narrow control still gets a valid rectangle.
        int cy=Math.Max(32,Height/2-24),cx=Width/2; U.Fill(g,new Rectangle(cx-22,cy-30,44,44),12,C.CardHi);
        using(Pen p=new Pen(C.Dim,1.5f)) { g.DrawRectangle(p,cx-10,cy-18,20,18); g.DrawLine(p,cx-6,cy-12,cx+6,cy-12); g.DrawLine(p,cx-6,cy-6,cx+2,cy-6); }
        using(StringFormat sf=U.SF(StringAlignment.Center,StringAlignment.Center)) { U.Text(g,Heading,C.F(10,FontStyle.Bold),C.Text2,new Rectangle(12,cy+22,Math.Max(1,Width-24),28),sf); U.Text(g,Detail,C.F(8.5f,FontStyle.Regular),C.Dim,new Rectangle(12,cy+52,Math.Max(1,Width-24),26),sf); }
    }
}
internal class SkinDate : Control {
    public readonly DateTimePicker Target;
    ToolStripDropDown popup;
    public SkinDate(DateTimePicker target) {
        Target=target; BackColor=C.Bg; TabStop=true;
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        AccessibleRole=AccessibleRole.DropList; AccessibleName="筛选日期"; Cursor=Cursors.Hand; Sync();
    }
    /// <summary>
    /// Must be called whenever the wrapped picker changes from outside; otherwise the shown text
    /// and enabled state go stale.
    /// </summary>
    public void Sync() { if(Target.IsDisposed) return; string t=Target.Value.ToString("yyyy/MM/dd"); if(Text!=t) { Text=t; Invalidate(); } if(Enabled!=Target.Enabled) Enabled=Target.Enabled; }
    void OpenCalendar() {
        if(!Enabled || Target.IsDisposed) return;
        // Only one pop-up is kept; the previous one is disposed before a fresh calendar is built
        // with the picker's current limits.
        if(popup!=null) popup.Dispose();
        MonthCalendar cal=new MonthCalendar { MaxSelectionCount=1,MinDate=Target.MinDate,MaxDate=Target.MaxDate,ShowWeekNumbers=false };
        cal.SetDate(Target.Value);
        popup=new ToolStripDropDown { Padding=Padding.Empty };
        popup.Items.Add(new ToolStripControlHost(cal));
        // Focus is returned after closing so keyboard stepping keeps working on this control.
        cal.DateSelected+=delegate(object sender,DateRangeEventArgs e) { Target.Value=e.Start; Sync(); popup.Close(); Focus(); };
        popup.Show(this,new Point(0,Height)); cal.Focus();
    }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if(e.Button==MouseButtons.Left) { Focus(); OpenCalendar(); } }
    /// <summary>
    /// Without this, Left and Right would be taken for focus navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys data) { switch(data&Keys.KeyCode) { case Keys.Left: case Keys.Right: return true;default:return base.IsInputKey(data); } }
    /// <summary>
    /// Arrow stepping moves one day and leaves the value unchanged if the new day would fall
    /// outside MinDate or MaxDate.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        if(e.KeyCode==Keys.Return || e.KeyCode==Keys.Space || e.KeyCode==Keys.F4) { OpenCalendar(); e.Handled=true; e.SuppressKeyPress=true; }
        else if(Enabled && !Target.IsDisposed && (e.KeyCode==Keys.Left||e.KeyCode==Keys.Right)) { DateTime d=Target.Value.AddDays(e.KeyCode==Keys.Right?1:-1); if(d>=Target.MinDate && d<=Target.MaxDate) Target.Value=d; Sync(); e.Handled=true; }
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// The pop-up is not a child control, so it has to be disposed here.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing && popup!=null) popup.Dispose(); base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(BackColor);
        // The border colour depends on focus, which is why the focus handlers invalidate.
        U.Fill(g,new Rectangle(1,1,Math.Max(1,Width-3),Math.Max(1,Height-3)),7,C.CardHi,Focused?C.GoldDeep:C.Line);
        using(StringFormat sf=U.SF(StringAlignment.Near,StringAlignment.Center)) U.Text(g,Text,C.F(8,FontStyle.Regular),Enabled?C.Text:C.Mute,new Rectangle(8,0,Math.Max(1,Width-28),Height),sf);
        using(Pen p=new Pen(C.Dim,1.4f)) g.DrawLines(p,new Point[]{new Point(Width-17,Height/2-2),new Point(Width-13,Height/2+2),new Point(Width-9,Height/2-2)});
    }
}
/// <summary>
/// Fields hold placeholder text and colours until real status values are assigned.
/// </summary>
internal sealed class ConnectionSnapshot {
    public string Emulator="模拟器 · 检测中";
    public string Software="软件 · 检测中";
    public string Detail="正在读取连接状态";
    public Color EmulatorColor=C.Dim;
    public Color SoftwareColor=C.Dim;
}
}
