/*
 * Custom-painted Windows Forms controls share one pattern: each sets the user-paint and
 * double-buffer styles and repaints itself fully in OnPaint, drawing through the helpers in U with
 * colours and fonts from C. SkinCheck has no checked state of its own; it reads and toggles a
 * hidden standard CheckBox. CardPanel, StatBoard and KpiCard only draw what their fields or linked
 * labels hold. SkinGridScroll finds a DataGridView's native scroll bar, lays itself over it, and
 * turns mouse, wheel, keyboard and accessibility input back into scroll events and values on that
 * bar, so the grid reacts as if its own bar moved.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Forms;
namespace Skin {
  internal class SkinCheck : Control {
    /// <summary>
    /// lastChecked is the Target state at the last Sync, used only to avoid needless repaints;
    /// fitFont and fitKey cache the shrunk label font for one text and width.
    /// </summary>
    public CheckBox Target; bool hov, lastChecked; Font fitFont; string fitKey;
    public SkinCheck(CheckBox target, Color canvas){
      Target=target; SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor=canvas; Cursor=Cursors.Hand;Text=target.Text;Font=C.F(9.5f,FontStyle.Regular);Height=24;
      TabStop=true;SetStyle(ControlStyles.Selectable,true);AccessibleRole=AccessibleRole.CheckButton;AccessibleName=target.Text;
    }
    /// <summary>
    /// Target changes made elsewhere are not observed, so the owner must call Sync to mirror the
    /// checked and enabled state; a repaint happens only when the checked value differs from the
    /// last one seen.
    /// </summary>
    public void Sync() {
      bool now=Target!=null && Target.Checked;
      if(Target!=null && Enabled!=Target.Enabled)Enabled=Target.Enabled;
      if(now!=lastChecked){lastChecked=now;Invalidate();}
    }
    protected override void OnMouseEnter(EventArgs e){hov=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hov=false;Invalidate();base.OnMouseLeave(e);}
    /// <summary>
    /// The release must still be inside the control, so pressing here and releasing elsewhere does
    /// not toggle; the toggle goes to Target, whose own events then fire.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e){if(Enabled && e.Button==MouseButtons.Left && ClientRectangle.Contains(e.Location) && Target!=null && Target.Enabled){Target.Checked=!Target.Checked;Invalidate();}base.OnMouseUp(e);}
    protected override void OnKeyDown(KeyEventArgs e){
      // SuppressKeyPress keeps the space from also producing a KeyPress.
      if(e.KeyCode==Keys.Space && Enabled && Target!=null && Target.Enabled){Target.Checked=!Target.Checked;Invalidate();e.Handled=true;e.SuppressKeyPress=true;}
      base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    /// <summary>
    /// The label starts at x 26, and the loop shrinks the size in 0.5 steps, down to 8, until the
    /// text fits in Width-24; with Width 120 the text must measure at most 96 pixels. The key holds
    /// only the text and width, so a cached font is reused until one of them changes.
    /// </summary>
    Font FitFont(Graphics g,float baseSize){
      string k=Text+"|"+Width;
      if(fitKey==k && fitFont!=null)return fitFont;
      float sz=baseSize;
      Font f=C.F(sz,FontStyle.Regular);
      while(sz>8f && g.MeasureString(Text,f).Width>Width-24){sz-=0.5f;f=C.F(sz,FontStyle.Regular);}
      fitKey=k;fitFont=f;
      return f;
    }
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new SolidBrush(BackColor))g.FillRectangle(bg,ClientRectangle);
      // The 17-pixel box is centred on half the height; with Height 24 it spans y 4 to 20.
      bool on=Target!=null&&Target.Checked;int cy=Height/2;Rectangle b=new Rectangle(1,cy-8,17,17);
      // The tick is three points inside the box, drawn with round caps over a vertical gradient.
      if(on){U.VGradient(g,b,5,C.GoldSoft,C.Gold);using(var p=new Pen(C.Ink,2.2f)){p.StartCap=LineCap.Round;p.EndCap=LineCap.Round;g.DrawLines(p,new Point[]{new Point(b.X+4,b.Y+9),new Point(b.X+7,b.Y+12),new Point(b.X+13,b.Y+5)});}}
      else{U.Fill(g,b,5,hov?C.CardHi:C.Card);U.Stroke(g,b,5,hov?C.GoldDeep:C.Line);}
      U.Text(g,Text,FitFont(g,9f),Enabled?(on?C.Text:C.Dim):C.Mute,new Point(26,cy-10));
      // The focus outline appears only when Windows is showing keyboard cues.
      if(Focused && ShowFocusCues)U.Stroke(g,new Rectangle(0,0,Width-1,Height-1),4,C.GoldDeep);
    }
  }

  // 圆角卡片容器（可带小标题）
  internal class CardPanel : Panel {
    /// <summary>
    /// An empty or null title draws the card without the gold marker and caption.
    /// </summary>
    public string Title="";
    public int Radius=12;
    public CardPanel(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=C.Bg;}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new SolidBrush(C.Bg))g.FillRectangle(bg,ClientRectangle);
      Rectangle r=new Rectangle(0,0,Width-1,Height-1);
      // The rectangle is one pixel smaller than the client area so the outline's right and bottom
      // edges stay visible.
      U.Fill(g,r,Radius,C.Card);U.Stroke(g,r,Radius,C.LineSoft);
      if(Title!=null && Title.Length>0)
      {
        U.Fill(g,new Rectangle(20,21,3,12),1,C.Gold);
        U.Text(g,Title,C.F(9.5f,FontStyle.Bold),C.Text2,new Point(31,16));
      }
    }
  }


  // 四格统计板
  internal class StatBoard : Control {
    /// <summary>
    /// The owner fills these four labels; paint reads their text in order as the two pairs of
    /// figures, and the labels themselves are never shown by this control.
    /// </summary>
    public Label[] V=new Label[4];
    public StatBoard(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=C.Card;}
    /// <summary>
    /// A missing, disposed or failing label reads as "-", so the board can still paint while the
    /// labels are being replaced or torn down.
    /// </summary>
    string T(int i){try{if(i<V.Length && V[i]!=null && !V[i].IsDisposed)return V[i].Text.Trim();}catch{}return "-";}
    /// <summary>
    /// Each row sets two label and value pairs at fixed x positions: captions at 0 and 192, values
    /// at 96 and 288, units after them. The values are drawn 5 pixels higher to line up with the
    /// larger bold font.
    /// </summary>
    void Row(Graphics g,int y,string a,string av,string b,string bv){
      U.Text(g,a,C.F(9.5f,FontStyle.Regular),C.Dim,0,y);
      U.Text(g,av,C.F(14f,FontStyle.Bold),C.Ok,96,y-5);
      U.Text(g,"条",C.F(9.5f,FontStyle.Regular),C.Dim,152,y);
      U.Text(g,"·",C.F(9.5f,FontStyle.Regular),C.Line,176,y);
      U.Text(g,b,C.F(9.5f,FontStyle.Regular),C.Dim,192,y);
      U.Text(g,bv,C.F(14f,FontStyle.Bold),C.Ok,288,y-5);
      U.Text(g,"条",C.F(9.5f,FontStyle.Regular),C.Dim,344,y);
    }
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new SolidBrush(C.Card))g.FillRectangle(bg,ClientRectangle);
      // Rows sit at y 12 and 44, so the board needs about 70 pixels of height. Nothing here
      // repaints when the labels change, so the owner must invalidate it.
      Row(g,12,"已接收手机",T(0),"今日接收",T(1));
      Row(g,44,"已接收模拟器",T(2),"今日接收",T(3));
    }
  }

  // 概览卡（标题/数值/状态点）
  internal class KpiCard : Panel {
    public string Caption="";public string Value="0";public Color Accent=C.Gold;
    public KpiCard(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=C.Bg;}
    /// <summary>
    /// Repainting is skipped when neither text changed, which keeps frequent refresh calls cheap.
    /// </summary>
    public void Set(string cap,string val){if(Caption==cap && Value==val)return;Caption=cap;Value=val;Invalidate();}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new SolidBrush(C.Bg))g.FillRectangle(bg,ClientRectangle);
      Rectangle r=new Rectangle(0,0,Width-1,Height-1);
      U.Fill(g,r,14,C.Card);U.Stroke(g,r,14,C.LineSoft);
      // The status dot is a 6-pixel circle anchored 25 pixels from the right edge.
      using(var b=new SolidBrush(Accent))g.FillEllipse(b,Width-25,18,6,6);
      U.Text(g,Caption,C.F(8.5f,FontStyle.Regular),C.Dim,new Point(18,12));
      // The value is drawn in the accent colour only for one fixed caption string; every other
      // caption uses the normal text colour.
      using(var sf=U.SF(StringAlignment.Near,StringAlignment.Center))
        U.Text(g,Value,C.F(22f,FontStyle.Bold),Caption=="监测状态"?Accent:C.Text,
               new Rectangle(16,33,Width-28,Height-35),sf);
    }
  }

  // Custom-drawn scroller laid over a DataGridView's native scroll bar.
  // It drives the native bar, so the grid's own scrolling logic stays in charge.
  internal sealed class SkinGridScroll : Control
  {
    /// <summary>
    /// The protected OnScroll of ScrollBar is fetched once by reflection so that changes made here
    /// raise the native bar's Scroll event. If the lookup fails, ScrollTo still sets the value but
    /// raises no event.
    /// </summary>
    static readonly MethodInfo raiseScroll = typeof(ScrollBar).GetMethod("OnScroll",
      BindingFlags.Instance | BindingFlags.NonPublic);
    readonly DataGridView grid;
    readonly bool vertical;
    ScrollBar target;
    bool syncing, dragging, hovered;
    int dragOffset, wheelRemainder;
    /// <summary>
    /// These start at -1 so the first SyncLayout always invalidates.
    /// </summary>
    int lastValue = -1, lastMaximum = -1, lastLarge = -1;
    public SkinGridScroll(DataGridView owner, bool isVertical)
    {
      grid = owner;
      vertical = isVertical;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = C.Card; TabStop = true; Cursor = Cursors.Hand;
      AccessibleName = vertical ? "数据列表上下滚动" : "数据列表左右滚动";
      AccessibleRole = AccessibleRole.ScrollBar;
      foreach (Control child in owner.Controls)
        if ((vertical && child is VScrollBar) || (!vertical && child is HScrollBar))
        { target = (ScrollBar)child; break; }
      if (target == null) { Visible = false; return; }
      target.ValueChanged += Changed;
      target.VisibleChanged += Changed;
      target.LocationChanged += Changed;
      target.SizeChanged += Changed;
      grid.Layout += GridLayout;
      grid.Scroll += GridScrolled;
      grid.Controls.Add(this);
      SyncLayout();
    }
    internal ScrollBar NativeBar { get { return target; } }
    int Length { get { return vertical ? Height : Width; } }
    int Cross { get { return vertical ? Width : Height; } }
    int Low { get { return target == null ? 0 : target.Minimum; } }
    /// <summary>
    /// High is the top value a user can reach, Maximum - LargeChange + 1; with Minimum 0, Maximum
    /// 99 and LargeChange 10 it is 90. Range math elsewhere treats High == Low as nothing to
    /// scroll.
    /// </summary>
    int High { get { return target == null ? 0 : Math.Max(Low, target.Maximum - Math.Max(1, target.LargeChange) + 1); } }
    int Scale(int pixels)
    {
      // Design sizes are in 96-dpi pixels and never drop below 1; at 192 dpi Scale(3) is 6.
      using (Graphics g = CreateGraphics()) return Math.Max(1, (int)Math.Round(pixels * g.DpiX / 96d));
    }
    /// <summary>
    /// The inset is capped so a very thin control still keeps at least about two pixels of track.
    /// </summary>
    int Inset { get { return Math.Min(Scale(3), Math.Max(0, (Cross - 2) / 2)); } }
    int TrackLength { get { return Math.Max(1, Length - Inset * 2); } }
    /// <summary>
    /// The thumb is the visible share of the whole range: with LargeChange 10 over 100 values and a
    /// 200-pixel track, that is 20 pixels, raised to Scale(26), so 26 at 96 dpi, and never longer
    /// than the track.
    /// </summary>
    int ThumbLength
    {
      get
      {
        if (target == null) return TrackLength;
        double proportion = Math.Min(1, Math.Max(1, target.LargeChange) /
          (double)Math.Max(1, target.Maximum - Low + 1));
        return Math.Min(TrackLength, Math.Max(Scale(26), (int)Math.Round(TrackLength * proportion)));
      }
    }
    internal Rectangle ThumbBounds
    {
      get
      {
        // Continuing the example, available is 174 and a value of 45 gives an offset of Inset +
        // round(174 * 45 / 90), so 3 + 87 = 90.
        int available = TrackLength - ThumbLength;
        int value = Math.Max(Low, Math.Min(High, target == null ? Low : target.Value));
        int offset = Inset + (High == Low ? 0 : (int)Math.Round(available * (double)(value - Low) / (High - Low)));
        int thickness = Math.Min(Math.Max(2, Cross - Inset * 2), Scale(8));
        int cross = (Cross - thickness) / 2;
        return vertical
          ? new Rectangle(cross, offset, thickness, ThumbLength)
          : new Rectangle(offset, cross, ThumbLength, thickness);
      }
    }
    void Changed(object s, EventArgs e) { SyncLayout(); }
    void GridLayout(object s, LayoutEventArgs e) { SyncLayout(); }
    void GridScrolled(object s, ScrollEventArgs e) { SyncLayout(); }
    /// <summary>
    /// Native bar events, grid layout and grid scroll all land here to keep this control's
    /// visibility, bounds, z-order and paint in step with the native bar.
    /// </summary>
    public void SyncLayout()
    {
      if (syncing || IsDisposed || grid.IsDisposed || target == null || target.IsDisposed) return;
      // Setting Visible or Bounds or calling BringToFront can raise grid Layout again; the syncing
      // flag stops that re-entry from recursing.
      syncing = true;
      try
      {
        // The scroller hides when the native bar is hidden or there is no range to scroll.
        bool show = target.Visible && High > Low;
        if (Visible != show) Visible = show;
        if (show)
        {
          if (Bounds != target.Bounds) Bounds = target.Bounds;
          // A lower child index is nearer the front, so when this control's index is higher it
          // sits behind the native bar and is brought to the front.
          if (grid.Controls.GetChildIndex(this) > grid.Controls.GetChildIndex(target)) BringToFront();
        }
        if (lastValue != target.Value || lastMaximum != target.Maximum || lastLarge != target.LargeChange)
        { lastValue = target.Value; lastMaximum = target.Maximum; lastLarge = target.LargeChange; Invalidate(); }
      }
      finally { syncing = false; }
    }
    /// <summary>
    /// Requests are clamped to Low..High first. The Scroll handlers may rewrite NewValue, so the
    /// value is clamped again before it is assigned.
    /// </summary>
    internal void ScrollTo(int value, ScrollEventType kind)
    {
      if (target == null || target.IsDisposed || !grid.Enabled) return;
      value = Math.Max(Low, Math.Min(High, value));
      int old = target.Value;
      // An unchanged value is dropped, except EndScroll, so a drag always reports its end.
      if (value == old && kind != ScrollEventType.EndScroll) return;
      ScrollEventArgs args = new ScrollEventArgs(kind, old, value,
        vertical ? ScrollOrientation.VerticalScroll : ScrollOrientation.HorizontalScroll);
      if (raiseScroll != null) raiseScroll.Invoke(target, new object[] { args });
      target.Value = Math.Max(Low, Math.Min(High, args.NewValue));
      SyncLayout();
    }
    int Coordinate(MouseEventArgs e) { return vertical ? e.Y : e.X; }
    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      // Clicks are ignored when there is no range; Focus lets the arrow keys work after a click.
      if (e.Button != MouseButtons.Left || target == null || High == Low) return;
      Focus();
      Rectangle thumb = ThumbBounds;
      int coordinate = Coordinate(e);
      int thumbStart = vertical ? thumb.Top : thumb.Left;
      // A press on the thumb starts a drag and remembers where in the thumb it was grabbed; a
      // press on the track pages by LargeChange toward the click.
      if (coordinate >= thumbStart && coordinate < thumbStart + ThumbLength)
      { dragging = true; dragOffset = coordinate - thumbStart; Capture = true; Invalidate(); }
      else ScrollTo(target.Value + (coordinate < thumbStart ? -1 : 1) * Math.Max(1, target.LargeChange),
        coordinate < thumbStart ? ScrollEventType.LargeDecrement : ScrollEventType.LargeIncrement);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (!dragging || target == null) return;
      // The pointer, less the grab offset and inset, becomes a fraction of the free travel mapped
      // onto Low..High: a thumb start of 90 in 174 pixels with High 90 gives round(87 / 174 * 90)
      // = 45.
      int available = Math.Max(1, TrackLength - ThumbLength);
      double position = Math.Max(0, Math.Min(1,
        (Coordinate(e) - dragOffset - Inset) / (double)available));
      ScrollTo(Low + (int)Math.Round(position * (High - Low)), ScrollEventType.ThumbTrack);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      if (e.Button == MouseButtons.Left && dragging)
      { dragging = false; Capture = false; ScrollTo(target.Value, ScrollEventType.EndScroll); Invalidate(); }
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
      // If capture is lost to another window, the drag stops quietly with no EndScroll.
      if (!Capture && dragging) { dragging = false; Invalidate(); }
      base.OnMouseCaptureChanged(e);
    }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
      base.OnMouseWheel(e);
      if (target == null) return;
      // Partial deltas from fine-grained wheels are kept until they add up to a full notch; two
      // deltas of 60 against a 120 notch give one notch on the second.
      wheelRemainder += e.Delta;
      int notches = wheelRemainder / SystemInformation.MouseWheelScrollDelta;
      wheelRemainder %= SystemInformation.MouseWheelScrollDelta;
      int lines = SystemInformation.MouseWheelScrollLines;
      if (notches != 0)
      {
        // A negative lines setting means one page per notch; otherwise each notch scrolls that
        // many small steps, and each step is sent as its own ScrollTo call.
        int count = Math.Abs(notches) * (lines < 0 ? 1 : Math.Max(0, lines));
        // A positive delta, wheel away from the user, decrements the value, which moves the view
        // up or left.
        ScrollEventType kind = lines < 0
          ? (notches < 0 ? ScrollEventType.LargeIncrement : ScrollEventType.LargeDecrement)
          : (notches < 0 ? ScrollEventType.SmallIncrement : ScrollEventType.SmallDecrement);
        int amount = lines < 0 ? target.LargeChange : Math.Max(1, target.SmallChange);
        for (int i = 0; i < count; i++) ScrollTo(target.Value + (notches < 0 ? amount : -amount), kind);
      }
      HandledMouseEventArgs handled = e as HandledMouseEventArgs;
      // Marking the wheel event handled stops it from also scrolling a parent.
      if (handled != null) handled.Handled = true;
    }
    protected override bool IsInputKey(Keys keyData)
    {
      // These keys are claimed as input so they reach OnKeyDown and are not used for focus
      // movement.
      switch (keyData & Keys.KeyCode)
      { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
        case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End: return true; }
      return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (target == null) { base.OnKeyDown(e); return; }
      // Handled keys move by SmallChange or LargeChange, with a minimum step of 1, or jump to Low
      // or High, and then go through ScrollTo like mouse input.
      int value = target.Value; bool handled = true; ScrollEventType kind = ScrollEventType.ThumbTrack;
      switch (e.KeyCode)
      {
        case Keys.Left: case Keys.Up: value -= Math.Max(1, target.SmallChange); kind = ScrollEventType.SmallDecrement; break;
        case Keys.Right: case Keys.Down: value += Math.Max(1, target.SmallChange); kind = ScrollEventType.SmallIncrement; break;
        case Keys.PageUp: value -= Math.Max(1, target.LargeChange); kind = ScrollEventType.LargeDecrement; break;
        case Keys.PageDown: value += Math.Max(1, target.LargeChange); kind = ScrollEventType.LargeIncrement; break;
        case Keys.Home: value = Low; kind = ScrollEventType.First; break;
        case Keys.End: value = High; kind = ScrollEventType.Last; break;
        default: handled = false; break;
      }
      if (handled) { ScrollTo(value, kind); e.Handled = true; e.SuppressKeyPress = true; }
      base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics; g.Clear(C.Card); g.SmoothingMode = SmoothingMode.AntiAlias;
      if (target == null) return;
      // The rail is a thin line, at least 2 pixels thick, centred across the control; the thumb is
      // drawn over it with corners half its thickness, so its ends are fully round.
      int track = Math.Max(2, Scale(3));
      Rectangle rail = vertical
        ? new Rectangle((Width - track) / 2, Inset, track, TrackLength)
        : new Rectangle(Inset, (Height - track) / 2, TrackLength, track);
      U.Fill(g, rail, Math.Max(1, track / 2), C.LineSoft);
      Rectangle thumb = ThumbBounds;
      // Thumb colour goes by state: dragging first, then hover, then idle.
      U.Fill(g, thumb, Math.Max(2, (vertical ? thumb.Width : thumb.Height) / 2),
        dragging ? C.Gold : (hovered ? C.GoldDeep : C.Mute));
      if (Focused && ShowFocusCues) U.Stroke(g, new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), 3, C.GoldDeep);
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new ScrollAccessibility(this); }
    sealed class ScrollAccessibility : ControlAccessibleObject
    {
      readonly SkinGridScroll owner;
      public ScrollAccessibility(SkinGridScroll scroll) : base(scroll) { owner = scroll; }
      public override string Value
      {
        // Screen readers get the native bar's raw value; a value they set is parsed and scrolled
        // to as a thumb move, and text that does not parse is ignored.
        get { return owner.target == null ? "0" : owner.target.Value.ToString(); }
        set
        {
          int parsed; if (int.TryParse(value, out parsed)) owner.ScrollTo(parsed, ScrollEventType.ThumbTrack);
        }
      }
    }
    protected override void Dispose(bool disposing)
    {
      // Handlers are removed from the grid and native bar, which outlive this control, so their
      // events stop reaching a disposed scroller. Without a target none were ever added.
      if (disposing && target != null)
      {
        target.ValueChanged -= Changed;
        target.VisibleChanged -= Changed;
        target.LocationChanged -= Changed;
        target.SizeChanged -= Changed;
        grid.Layout -= GridLayout;
        grid.Scroll -= GridScrolled;
      }
      base.Dispose(disposing);
    }
  }
}
