/*
 * Painted stand-ins for native buttons, track bars, combo boxes and the memo's scroll bar. Each
 * one keeps the hidden native control as its data source: input is turned into calls on that
 * control, so the host's own handlers run, and Sync or SyncLayout copies its state back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Skin {
  /// <summary>
  /// Painted push button standing in for a hidden native Button. Text, Enabled and the accessible
  /// name are copied from Target only in the constructor, and the kind string picks one of three
  /// looks in OnPaint.
  /// </summary>
  internal class SkinButton : Control {
    /// <summary>
    /// hov and down record pointer hover and a left-button press; OnPaint reads them only to choose
    /// colours.
    /// </summary>
    public Button Target; readonly string kind; bool hov, down;
    public SkinButton(Button target,string kind,Color canvas){
      Target=target; this.kind=kind; BackColor=canvas; Text=target.Text; Enabled=target.Enabled; Cursor=Cursors.Hand; TabStop=true;
      // Selectable lets the control take focus so its keys reach OnKeyDown. Because OnPaint fills
      // the whole client area, painting entirely in WM_PAINT with double buffering gives a repaint
      // without flicker.
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      AccessibleRole=AccessibleRole.PushButton; AccessibleName=target.Text;
    }
    /// <summary>
    /// The native button runs the click, so the host's Click handlers stay the ones that act.
    /// </summary>
    protected override void OnClick(EventArgs e){base.OnClick(e); if(Target!=null && Target.Enabled)Target.PerformClick();}
    protected override void OnKeyDown(KeyEventArgs e){
      // Space and Return both go through OnClick, which forwards to Target.PerformClick;
      // SuppressKeyPress keeps the key from also producing a KeyPress.
      if(e.KeyCode==Keys.Space||e.KeyCode==Keys.Return){OnClick(EventArgs.Empty);e.Handled=true;e.SuppressKeyPress=true;}
      base.OnKeyDown(e);
    }
    /// <summary>
    /// Return is claimed as input so it reaches OnKeyDown rather than being processed as a dialog
    /// key.
    /// </summary>
    protected override bool IsInputKey(Keys k){return (k&Keys.KeyCode)==Keys.Return||base.IsInputKey(k);}
    protected override void OnMouseEnter(EventArgs e){hov=true;Invalidate();base.OnMouseEnter(e);}
    /// <summary>
    /// Leaving also clears down, so a press dragged out of the button does not keep the pressed
    /// look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e){hov=false;down=false;Invalidate();base.OnMouseLeave(e);}
    /// <summary>
    /// Only the left button shows the pressed state and takes focus; every button still reaches the
    /// base handler.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){if(e.Button==MouseButtons.Left){down=true;Focus();Invalidate();}base.OnMouseDown(e);}
    protected override void OnMouseUp(MouseEventArgs e){down=false;Invalidate();base.OnMouseUp(e);}
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new SolidBrush(BackColor))g.FillRectangle(bg,ClientRectangle);
      // r is one pixel smaller than the client area so the rounded outline's right and bottom
      // edges land inside it.
      Rectangle r=new Rectangle(0,0,Width-1,Height-1); Color fg;
      // "p" is the gold primary, "s" a card-coloured secondary and "g" a ghost with only a hover frame.
      if(kind=="p"){
        if(Enabled)U.VGradient(g,r,9,down?C.Gold:(hov?C.GoldSoft:C.GoldSoft),down?C.GoldDeep:C.Gold); else U.Fill(g,r,9,C.CardHi);
        fg=Enabled?C.Ink:C.Mute;
      } else if(kind=="s"){
        // When idle, the secondary fill contrasts with the canvas: CardHi on a Card background,
        // Card on any other. The outline turns GoldDeep only while hovered and enabled.
        U.Fill(g,r,9,down?C.Sel:(hov?C.CardHi:(BackColor==C.Card?C.CardHi:C.Card)),hov&&Enabled?C.GoldDeep:C.Line);
        fg=Enabled?C.Text2:C.Mute;
      } else {
        // The ghost paints nothing at rest, leaving just the canvas fill from above.
        if(hov||down)U.Fill(g,r,9,down?C.Sel:C.CardHi,C.LineSoft);
        fg=Enabled?(hov?C.GoldSoft:C.Dim):C.Mute;
      }
      using(StringFormat sf=U.SF(StringAlignment.Center,StringAlignment.Center))
        U.Text(g,Text,C.F(9f,kind=="p"?FontStyle.Bold:FontStyle.Regular),fg,ClientRectangle,sf);
      // The focus frame sits 2 pixels inside the edge, within the button's own outline.
      if(Focused && ShowFocusCues)U.Stroke(g,new Rectangle(2,2,Width-5,Height-5),7,C.GoldDeep);
    }
  }

  /// <summary>
  /// Painted horizontal slider over a TrackBar. Target holds Value, Minimum, Maximum and
  /// SmallChange, and every change from mouse, wheel or keys ends in SetValue.
  /// </summary>
  internal class SkinSlider : Control {
    /// <summary>
    /// lastValue starts at int.MinValue, so the first Sync always invalidates.
    /// </summary>
    public readonly TrackBar Target; bool dragging; int lastValue=int.MinValue;
    public SkinSlider(TrackBar target){
      Target=target; BackColor=C.Bg; TabStop=true; Cursor=Cursors.Hand;
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      AccessibleRole=AccessibleRole.Slider; AccessibleName="音量"; Sync();
    }
    /// <summary>
    /// The owner calls this after changing Target elsewhere. Enabled is copied, and a repaint
    /// happens only when the value differs from the last one seen.
    /// </summary>
    public void Sync(){
      if(Target.IsDisposed)return;
      if(Enabled!=Target.Enabled)Enabled=Target.Enabled;
      if(lastValue!=Target.Value){lastValue=Target.Value;Invalidate();}
    }
    /// <summary>
    /// The track is a 4-pixel bar inset 8 pixels at each end and centred vertically. With Width 116
    /// it spans x 8 to 108, width 100. The width never drops below 1, so it is never zero when used
    /// as a divisor.
    /// </summary>
    Rectangle Track{get{return new Rectangle(8,Height/2-2,Math.Max(1,Width-16),4);}}
    void SetValue(int v){
      if(!Enabled||Target.IsDisposed)return;
      // Clamping comes first because TrackBar.Value throws ArgumentOutOfRangeException for values
      // outside Minimum..Maximum.
      v=Math.Max(Target.Minimum,Math.Min(Target.Maximum,v));
      if(Target.Value!=v)Target.Value=v;
      Sync();
    }
    /// <summary>
    /// A point on the track maps linearly onto Minimum..Maximum; points past either end clamp.
    /// </summary>
    void SetFromX(int x){
      // With track X 8 and width 100, x 58 gives f 0.5, so a range of 0..100 yields 50; x 200
      // clamps f to 1 and yields 100.
      Rectangle t=Track; double f=Math.Max(0,Math.Min(1,(x-t.X)/(double)t.Width));
      SetValue(Target.Minimum+(int)Math.Round(f*(Target.Maximum-Target.Minimum)));
    }
    /// <summary>
    /// Capture keeps mouse moves arriving while the pointer is outside the control, so a drag
    /// continues and clamps at either end.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left){Focus();dragging=true;Capture=true;SetFromX(e.X);}}
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(dragging)SetFromX(e.X);}
    protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(dragging){dragging=false;Capture=false;Invalidate();}}
    protected override void OnMouseWheel(MouseEventArgs e){
      // Each wheel event moves one SmallChange step (at least 1) whatever its delta size, upward
      // for a positive delta; marking it handled keeps a parent from scrolling too.
      base.OnMouseWheel(e); SetValue(Target.Value+(e.Delta>0?1:-1)*Math.Max(1,Target.SmallChange));
      HandledMouseEventArgs h=e as HandledMouseEventArgs; if(h!=null)h.Handled=true;
    }
    /// <summary>
    /// Arrow keys are claimed as input so they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys k){switch(k&Keys.KeyCode){case Keys.Left:case Keys.Right:case Keys.Up:case Keys.Down:return true;}return base.IsInputKey(k);}
    protected override void OnKeyDown(KeyEventArgs e){
      int step=Math.Max(1,Target.SmallChange);
      // Right and Up raise the value, Left and Down lower it; SetValue clamps at the ends.
      if(e.KeyCode==Keys.Right||e.KeyCode==Keys.Up){SetValue(Target.Value+step);e.Handled=true;}
      else if(e.KeyCode==Keys.Left||e.KeyCode==Keys.Down){SetValue(Target.Value-step);e.Handled=true;}
      base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(BackColor);
      // span is at least 1 so an empty range does not divide by zero. With track X 8, width 100
      // and value 25 in 0..100, the knob centre is x 33.
      Rectangle t=Track; int span=Math.Max(1,Target.Maximum-Target.Minimum);
      int x=t.X+(int)Math.Round(t.Width*(Target.Value-Target.Minimum)/(double)span);
      U.Fill(g,t,2,C.LineSoft);
      // The gold fill runs from the track start to the knob centre and is at least 1 pixel wide.
      U.Fill(g,new Rectangle(t.X,t.Y,Math.Max(1,x-t.X),t.Height),2,Enabled?C.Gold:C.Mute);
      // The 14-pixel knob is centred on x and on the control's middle; its outline turns to the
      // Text colour while focused.
      Rectangle k=new Rectangle(x-7,Height/2-7,14,14);
      U.Fill(g,k,7,Enabled?(dragging?C.GoldSoft:C.Gold):C.Mute,Focused?C.Text:C.GoldDeep);
    }
  }

  /// <summary>
  /// Painted closed combo box over a ComboBox. It shows the selected item's text and opens its own
  /// ToolStripDropDown list in place of the native drop-down.
  /// </summary>
  internal class SkinCombo : Control {
    /// <summary>
    /// popup is kept so it can be disposed when the list is reopened or this control is disposed.
    /// </summary>
    public readonly ComboBox Target; ToolStripDropDown popup;
    public SkinCombo(ComboBox target){
      Target=target; BackColor=C.Bg; TabStop=true; Cursor=Cursors.Hand;
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      AccessibleRole=AccessibleRole.ComboBox; Sync();
    }
    public void Sync(){
      if(Target.IsDisposed)return;
      // With a valid SelectedIndex the item's display text from GetItemText is shown; with -1 the
      // combo's Text is used, and AccessibleName follows it.
      int i=Target.SelectedIndex; string t=i>=0 && i<Target.Items.Count?Target.GetItemText(Target.Items[i]):Target.Text;
      if(Text!=t){Text=t;AccessibleName=t;Invalidate();}
      if(Enabled!=Target.Enabled)Enabled=Target.Enabled;
    }
    /// <summary>
    /// Indexes outside 0..Count-1 only resync, so Up on the first item and Down on the last do
    /// nothing. SelectedIndex is assigned only when it differs.
    /// </summary>
    void Choose(int i){if(i>=0 && i<Target.Items.Count && Target.SelectedIndex!=i)Target.SelectedIndex=i;Sync();}
    /// <summary>
    /// One menu item per native item, in the workspace menu colours; choosing one selects it in the
    /// native combo, whose own SelectedIndexChanged handlers then run.
    /// </summary>
    void OpenList(){
      // No list opens while disabled, after Target is disposed, or when there are no items.
      if(!Enabled || Target.IsDisposed || Target.Items.Count==0)return;
      // Each open rebuilds the list from scratch, so it reflects the current items and selection.
      if(popup!=null)popup.Dispose();
      popup=new ToolStripDropDown{Renderer=new ToolStripProfessionalRenderer(new WorkspaceMenuColors())};
      for(int i=0;i<Target.Items.Count;i++){
        // idx copies the loop variable because a for loop shares one variable across all
        // iterations, and each Click handler needs its own index.
        int idx=i;
        // The current item is marked in GoldSoft. Each item is 28 pixels high and as wide as the
        // control, with a minimum of 80.
        ToolStripMenuItem it=new ToolStripMenuItem(Target.GetItemText(Target.Items[i])){ForeColor=i==Target.SelectedIndex?C.GoldSoft:C.Text,Font=C.F(9f,FontStyle.Regular),AutoSize=false,Size=new Size(Math.Max(80,Width),28)};
        // Focus goes back to this control after a choice, so the keys keep working.
        it.Click+=delegate{Choose(idx);Focus();};
        popup.Items.Add(it);
      }
      // The list opens directly under the control, aligned to its left edge.
      popup.Show(this,new Point(0,Height));
    }
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left){Focus();OpenList();}}
    protected override bool IsInputKey(Keys k){switch(k&Keys.KeyCode){case Keys.Up:case Keys.Down:case Keys.Return:return true;}return base.IsInputKey(k);}
    protected override void OnKeyDown(KeyEventArgs e){
      if(e.KeyCode==Keys.F4||e.KeyCode==Keys.Return){OpenList();e.Handled=true;e.SuppressKeyPress=true;}
      else if(e.KeyCode==Keys.Up||e.KeyCode==Keys.Down){if(Enabled)Choose(Target.SelectedIndex+(e.KeyCode==Keys.Down?1:-1));e.Handled=true;}
      base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    protected override void Dispose(bool disposing){if(disposing && popup!=null)popup.Dispose();base.Dispose(disposing);}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(BackColor);
      // The body is inset by 1 pixel with a radius of 7, and its outline turns GoldDeep while
      // focused.
      U.Fill(g,new Rectangle(1,1,Math.Max(1,Width-3),Math.Max(1,Height-3)),7,C.CardHi,Focused?C.GoldDeep:C.Line);
      using(StringFormat sf=U.SF(StringAlignment.Near,StringAlignment.Center)){sf.Trimming=StringTrimming.EllipsisCharacter;sf.FormatFlags=StringFormatFlags.NoWrap;
        // The text box runs from x 10 to Width-24, leaving room for the chevron; long text is cut
        // with an ellipsis on one line.
        U.Text(g,Text,C.F(8.5f,FontStyle.Regular),Enabled?C.Text:C.Mute,new Rectangle(10,0,Math.Max(1,Width-34),Height),sf);}
      // The chevron is a V shape 8 pixels wide and 4 high, centred 14 pixels from the right edge.
      using(Pen p=new Pen(C.Dim,1.4f))g.DrawLines(p,new Point[]{new Point(Width-18,Height/2-2),new Point(Width-14,Height/2+2),new Point(Width-10,Height/2-2)});
    }
  }

  // Drawn vertical scroll bar over the memo's right edge; it always covers the native bar and
  // draws its track and thumb only when the text overflows. It scrolls by moving the caret, so it
  // needs no scroll messages and works wherever TextBox does.
  internal sealed class SkinMemoScroll : Control {
    /// <summary>
    /// lastTop and lastTotal start at -1 so the first SyncLayout repaints; dragOffset is the
    /// pointer's distance below the thumb's top at the press.
    /// </summary>
    readonly TextBox memo; bool dragging; int dragOffset, lastTop=-1, lastTotal=-1;
    public SkinMemoScroll(TextBox memo){
      // With TabStop false and no Selectable style, keyboard focus stays in the memo.
      this.memo=memo; BackColor=C.Card; Cursor=Cursors.Hand; TabStop=false;
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      AccessibleRole=AccessibleRole.ScrollBar; AccessibleName="备忘录上下滚动";
      // Each memo event that can change its line count, place or scroll position triggers a
      // resync.
      memo.TextChanged+=delegate{SyncLayout();};
      memo.SizeChanged+=delegate{SyncLayout();};
      memo.LocationChanged+=delegate{SyncLayout();};
      memo.MouseWheel+=delegate{SyncLayout();};
      memo.KeyUp+=delegate{SyncLayout();};
      // The scroller is added as a sibling of the memo so it can overlap it; if the memo has no
      // parent yet, SyncLayout adds it later.
      if(memo.Parent!=null)memo.Parent.Controls.Add(this);
      SyncLayout();
    }
    // Counted from both ends, and the top line read from how far the first character has moved,
    // because Mono numbers lines from 1 and ignores the scroll in GetCharIndexFromPosition.
    int Total{get{return memo.GetLineFromCharIndex(memo.TextLength)-memo.GetLineFromCharIndex(0)+1;}}
    /// <summary>
    /// Counts only whole lines: a client height of 160 with font height 16 gives 10. The result is
    /// at least 1.
    /// </summary>
    int VisibleLines{get{return Math.Max(1,memo.ClientSize.Height/Math.Max(1,memo.Font.Height));}}
    int TopLine{get{
      if(memo.TextLength==0)return 0;
      // y0 goes negative as the memo scrolls. The line height is the Y gap to the second line's
      // first character, or Font.Height when there is no second line. With y0 -48 and a line
      // height of 16, TopLine is 3.
      int y0=memo.GetPositionFromCharIndex(0).Y,c1=memo.GetFirstCharIndexFromLine(1);
      int lh=c1>0?memo.GetPositionFromCharIndex(c1).Y-y0:memo.Font.Height;
      return (int)Math.Round(Math.Abs(y0)/(double)Math.Max(1,lh));}}
    /// <summary>
    /// With Total 30 and 10 visible lines, MaxTop is 20; it is 0 whenever all the text fits.
    /// </summary>
    int MaxTop{get{return Math.Max(0,Total-VisibleLines);}}
    public void SyncLayout(){
      if(IsDisposed || memo.IsDisposed)return;
      // Attaches late when the memo got its parent after construction.
      if(Parent==null && memo.Parent!=null)memo.Parent.Controls.Add(this);
      bool show=memo.Visible;
      if(Visible!=show)Visible=show;
      if(!show)return;
      // The scroller takes the system scroll bar width at the memo's right edge, for the memo's
      // full height.
      int w=SystemInformation.VerticalScrollBarWidth;
      Rectangle r=new Rectangle(memo.Right-w,memo.Top,w,memo.Height);
      if(Bounds!=r)Bounds=r;
      // A lower child index is nearer the front, so the scroller is brought forward whenever it
      // sits behind the memo.
      if(Parent.Controls.GetChildIndex(this)>Parent.Controls.GetChildIndex(memo))BringToFront();
      int top=TopLine,total=Total;
      if(top!=lastTop||total!=lastTotal){lastTop=top;lastTotal=total;Invalidate();}
    }
    /// <summary>
    /// The caret goes to the end first and then to the wanted line, so that line ends up at the top.
    /// It goes back to its old place only when that line stays in view, as setting it scrolls it into view.
    /// </summary>
    internal void ScrollToLine(int line){
      // With MaxTop 20, a request for 25 becomes 20 and a request for -3 becomes 0.
      line=Math.Max(0,Math.Min(MaxTop,line));
      if(line==TopLine)return;
      int keep=memo.SelectionStart;
      memo.SelectionStart=memo.TextLength; memo.ScrollToCaret();
      int c=memo.GetFirstCharIndexFromLine(line); if(c<0)return;
      memo.SelectionStart=c; memo.ScrollToCaret();
      if(keep>=c && memo.GetLineFromCharIndex(keep)-memo.GetLineFromCharIndex(0)<line+VisibleLines)memo.SelectionStart=Math.Min(keep,memo.TextLength);
      SyncLayout();
    }
    Rectangle Thumb{get{
      // The thumb takes the visible share of the height: Height 200, 10 visible lines and Total 40
      // give 50, with a minimum of 26. avail is the free travel after the thumb and a 3-pixel
      // inset at each end.
      int total=Math.Max(1,Total),h=Math.Max(26,Height*VisibleLines/total),avail=Math.Max(0,Height-h-6);
      // With avail 144, TopLine 15 and MaxTop 30, the thumb's y is 3 + 72 = 75.
      int y=3+(MaxTop==0?0:(int)Math.Round(avail*(double)Math.Min(TopLine,MaxTop)/MaxTop));
      return new Rectangle(Width/2-3,y,6,Math.Min(h,Height-6));}}
    protected override void OnMouseDown(MouseEventArgs e){
      base.OnMouseDown(e); if(e.Button!=MouseButtons.Left)return;
      Rectangle t=Thumb;
      // A press within the thumb's rows starts a drag. A press elsewhere on the track pages one
      // screen of VisibleLines toward the click.
      if(e.Y>=t.Top && e.Y<t.Bottom){dragging=true;dragOffset=e.Y-t.Top;Capture=true;Invalidate();}
      else ScrollToLine(TopLine+(e.Y<t.Top?-VisibleLines:VisibleLines));
    }
    protected override void OnMouseMove(MouseEventArgs e){
      base.OnMouseMove(e); if(!dragging)return;
      int avail=Math.Max(1,Height-Thumb.Height-6);
      double f=Math.Max(0,Math.Min(1,(e.Y-dragOffset-3)/(double)avail));
      ScrollToLine((int)Math.Round(f*MaxTop));
    }
    protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(dragging){dragging=false;Capture=false;Invalidate();}}
    protected override void OnMouseWheel(MouseEventArgs e){
      // Each full 120-unit notch scrolls MouseWheelScrollLines lines, at least 1. A delta of 120
      // with the default of 3 moves up 3 lines, and deltas below 120 round down to no move.
      base.OnMouseWheel(e); ScrollToLine(TopLine-(e.Delta/120)*Math.Max(1,SystemInformation.MouseWheelScrollLines));
      HandledMouseEventArgs h=e as HandledMouseEventArgs; if(h!=null)h.Handled=true;
    }
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(C.Card);
      // When nothing overflows, only the Card background is painted, still hiding the native bar.
      if(MaxTop==0)return;
      // The rail is 3 pixels wide, centred, and inset 3 pixels from the top and bottom.
      U.Fill(g,new Rectangle(Width/2-1,3,3,Math.Max(1,Height-6)),1,C.LineSoft);
      U.Fill(g,Thumb,3,dragging?C.Gold:C.Mute);
    }
  }
}
