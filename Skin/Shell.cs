/*
 * The window chrome that Theme adds around the host's tab control: NavPanel is the side
 * navigation with one item per tab page and the connection status at its foot, TitleBar the
 * painted caption of the borderless form with its minimize, maximize and close buttons. Both
 * handle the mouse themselves, with no window messages.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Skin {
  /// <summary>
  /// Draws one navigation item per tab page of Tabs, with a status box pinned to the bottom, and
  /// switches pages by setting Tabs.SelectedIndex on a left click. Tabs and Snapshot are assigned
  /// from outside, and a null Tabs gives no items and ignores clicks.
  /// </summary>
  internal class NavPanel : Control {
    public TabControl Tabs;
    internal ConnectionSnapshot Snapshot;
    readonly ToolTip tip=new ToolTip();
    /// <summary>
    /// shown starts at -2 because SelectedIndex and the null-Tabs case never give -2, so the first
    /// SyncSelection always repaints. hover is -1 when the pointer is over no item.
    /// </summary>
    int shown=-2, hover=-1;
    /// <summary>
    /// Items start 24 pixels down and repeat every 46 pixels. The status box sits 86 pixels above
    /// the bottom edge.
    /// </summary>
    const int Top0=24, ItemH=46, StatusH=86;
    public NavPanel(){
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      BackColor=C.Side; Cursor=Cursors.Hand; AccessibleRole=AccessibleRole.PageTabList; AccessibleName="导航";
    }
    /// <summary>
    /// Each item is 6 pixels shorter than its pitch, which leaves a gap between items. For example,
    /// i=2 gives Y=24+92=116 and a height of 40.
    /// </summary>
    Rectangle Item(int i){return new Rectangle(12,Top0+i*ItemH,Width-24,ItemH-6);}
    /// <summary>
    /// With a height of 300, the box spans Y=214 to 286, leaving 14 pixels below it.
    /// </summary>
    Rectangle Status{get{return new Rectangle(12,Height-StatusH,Width-24,StatusH-14);}}
    int Count{get{return Tabs==null?0:Tabs.TabPages.Count;}}
    /// <summary>
    /// Call this when the tab selection changes elsewhere. OnPaint reads SelectedIndex itself;
    /// shown only decides whether a repaint is needed.
    /// </summary>
    public void SyncSelection(){
      int now=Tabs==null?-1:Tabs.SelectedIndex;
      if(now!=shown){shown=now;Invalidate();}
    }
    /// <summary>
    /// Text, colours and tool tip change only when the snapshot says something new.
    /// </summary>
    public void SetConnection(ConnectionSnapshot s){
      if(s==null)return;
      ConnectionSnapshot o=Snapshot;
      // The comparison is by field. Passing back the same object after changing its fields
      // compares it with itself and returns, so a fresh snapshot is needed to repaint.
      if(o!=null && o.Emulator==s.Emulator && o.Software==s.Software && o.Detail==s.Detail && o.EmulatorColor==s.EmulatorColor && o.SoftwareColor==s.SoftwareColor)return;
      Snapshot=s; tip.SetToolTip(this,s.Detail); Invalidate();
    }
    /// <summary>
    /// A point in the 6-pixel gap between items, or below the last item, gives -1.
    /// </summary>
    int HitItem(Point p){for(int i=0;i<Count;i++)if(Item(i).Contains(p))return i;return -1;}
    /// <summary>
    /// Repaints only when the hovered item changes, not on every move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){int h=HitItem(e.Location);if(h!=hover){hover=h;Invalidate();}base.OnMouseMove(e);}
    protected override void OnMouseLeave(EventArgs e){hover=-1;Invalidate();base.OnMouseLeave(e);}
    protected override void OnMouseClick(MouseEventArgs e){
      base.OnMouseClick(e);
      if(e.Button!=MouseButtons.Left || Tabs==null)return;
      int i=HitItem(e.Location);
      // The status foot leads to the connection page, as the tool tip's last sentence says.
      if(i<0 && Status.Contains(e.Location) && Count>2)i=2;
      // The Count>2 test above ensures index 2 exists. Reselecting the current page does nothing.
      if(i>=0 && i<Count && Tabs.SelectedIndex!=i){Tabs.SelectedIndex=i;SyncSelection();}
    }
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      g.Clear(C.Side);
      using(Pen p=new Pen(C.LineSoft))g.DrawLine(p,Width-1,0,Width-1,Height);
      using(StringFormat sf=U.SF(StringAlignment.Near,StringAlignment.Center)){
        for(int i=0;i<Count;i++){
          Rectangle r=Item(i); bool sel=Tabs.SelectedIndex==i;
          // The gold marker is inset 10 pixels at the top and bottom, so a 40-pixel item gets a
          // bar 20 pixels tall.
          if(sel){U.Fill(g,r,10,C.Sel);U.Fill(g,new Rectangle(r.X,r.Y+10,3,r.Height-20),1,C.Gold);}
          else if(i==hover)U.Fill(g,r,10,C.Card);
          U.Text(g,Tabs.TabPages[i].Text,C.F(10f,sel?FontStyle.Bold:FontStyle.Regular),sel?C.GoldSoft:C.Text2,new Rectangle(r.X+20,r.Y,r.Width-24,r.Height),sf);
        }
        // A missing snapshot is painted with the placeholder values of a new ConnectionSnapshot.
        ConnectionSnapshot s=Snapshot??new ConnectionSnapshot();
        Rectangle st=Status; U.Fill(g,st,10,C.Card,C.LineSoft);
        // The box is split in half. With a height of 72, the emulator line gets Y+8 and a height
        // of 28, and the software line gets Y+36 and a height of 28.
        Line(g,s.Emulator,s.EmulatorColor,new Rectangle(st.X+12,st.Y+8,st.Width-16,st.Height/2-8),sf);
        Line(g,s.Software,s.SoftwareColor,new Rectangle(st.X+12,st.Y+st.Height/2,st.Width-16,st.Height/2-8),sf);
      }
    }
    /// <summary>
    /// Draws a 6-pixel dot, vertically centred, in the status colour, with the text starting 14
    /// pixels to its right.
    /// </summary>
    static void Line(Graphics g,string text,Color c,Rectangle r,StringFormat sf){
      using(SolidBrush b=new SolidBrush(c))g.FillEllipse(b,r.X,r.Y+r.Height/2-3,6,6);
      U.Text(g,text,C.F(8.5f,FontStyle.Regular),c,new Rectangle(r.X+14,r.Y,r.Width-14,r.Height),sf);
    }
    protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}
  }

  /// <summary>
  /// Paints the caption of a borderless form. A left drag moves the form through its Location, and
  /// the buttons on the right act on release.
  /// </summary>
  internal class TitleBar : Control {
    /// <summary>
    /// grab is the cursor's offset from the form's top-left corner, in screen pixels, taken at the
    /// press.
    /// </summary>
    readonly Form form; bool dragging; Point grab; int hover=-1;
    const int BtnW=46;
    public TitleBar(Form f){
      form=f; BackColor=C.Bg; Text=f.Text;
      SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.StandardDoubleClick,true);
      f.TextChanged+=delegate{Text=form.Text;Invalidate();};
      // Repainting on resize redraws the buttons at the new width and switches the maximize and
      // restore glyph.
      f.Resize+=delegate{Invalidate();};
    }
    /// <summary>
    /// Buttons from the right: 0 close, 1 maximize or restore, 2 minimize; the last two only while
    /// the form keeps MaximizeBox and MinimizeBox.
    /// </summary>
    Rectangle Btn(int i){return new Rectangle(Width-BtnW*(i+1),0,BtnW,Math.Min(Height,40));}
    /// <summary>
    /// Each button keeps a fixed slot even when another is hidden. For example, at width 1200 close
    /// spans 1154–1200, maximize starts at 1108 and minimize at 1062, so a hidden maximize leaves
    /// an empty gap. Hidden buttons are never hit.
    /// </summary>
    int Hit(Point p){
      for(int i=0;i<3;i++){
        if(i==1 && !form.MaximizeBox)continue; if(i==2 && !form.MinimizeBox)continue;
        if(Btn(i).Contains(p))return i;
      }
      return -1;
    }
    void ToggleMax(){form.WindowState=form.WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;}
    protected override void OnMouseDown(MouseEventArgs e){
      base.OnMouseDown(e);
      // A press on a button, or the second press of a double-click, starts no drag.
      if(e.Button!=MouseButtons.Left || Hit(e.Location)>=0 || e.Clicks>1)return;
      if(form.WindowState!=FormWindowState.Normal)return;
      // Capture keeps moves arriving after the cursor leaves the bar. For example, a press at
      // screen (500,300) on a form at (400,280) gives a grab of (100,20).
      Point s=PointToScreen(e.Location); grab=new Point(s.X-form.Left,s.Y-form.Top); dragging=true; Capture=true;
    }
    protected override void OnMouseMove(MouseEventArgs e){
      base.OnMouseMove(e);
      if(dragging){Point s=PointToScreen(e.Location);form.Location=new Point(s.X-grab.X,s.Y-grab.Y);return;}
      int h=Hit(e.Location); if(h!=hover){hover=h;Invalidate();}
    }
    protected override void OnMouseUp(MouseEventArgs e){
      base.OnMouseUp(e);
      // A release that ends a drag never triggers a button. A press on a button starts no drag, so
      // the button under the release acts, even if it differs from the button that was pressed.
      if(dragging){dragging=false;Capture=false;return;}
      if(e.Button!=MouseButtons.Left)return;
      int h=Hit(e.Location);
      if(h==0)form.Close(); else if(h==1)ToggleMax(); else if(h==2)form.WindowState=FormWindowState.Minimized;
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e){
      base.OnMouseDoubleClick(e);
      // Drag state and capture are cleared before the double-click toggles the window state.
      dragging=false; Capture=false;
      if(e.Button==MouseButtons.Left && Hit(e.Location)<0 && form.MaximizeBox)ToggleMax();
    }
    protected override void OnMouseLeave(EventArgs e){hover=-1;Invalidate();base.OnMouseLeave(e);}
    protected override void OnPaint(PaintEventArgs e){
      Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      g.Clear(C.Bg);
      U.VGradient(g,new Rectangle(18,14,22,22),6,C.GoldSoft,C.Gold);
      using(StringFormat sf=U.SF(StringAlignment.Near,StringAlignment.Center)){sf.FormatFlags=StringFormatFlags.NoWrap;sf.Trimming=StringTrimming.EllipsisCharacter;
        // Three button widths are always reserved for the title, even when some buttons are
        // hidden. For example, a width of 800 leaves 800-50-138=612 pixels, and longer titles end
        // in an ellipsis.
        U.Text(g,Text,C.F(10f,FontStyle.Bold),C.Text,new Rectangle(50,0,Math.Max(1,Width-50-BtnW*3),Height),sf);}
      for(int i=0;i<3;i++){
        if(i==1 && !form.MaximizeBox)continue; if(i==2 && !form.MinimizeBox)continue;
        Rectangle r=Btn(i);
        // Only the hovered button gets a background: C.Bad for close and C.CardHi for the others.
        if(i==hover)using(SolidBrush b=new SolidBrush(i==0?C.Bad:C.CardHi))g.FillRectangle(b,r);
        int cx=r.X+r.Width/2,cy=r.Y+r.Height/2;
        using(Pen p=new Pen(i==hover?C.Text:C.Dim,1.2f)){
          if(i==0){g.DrawLine(p,cx-5,cy-5,cx+5,cy+5);g.DrawLine(p,cx+5,cy-5,cx-5,cy+5);}
          else if(i==2)g.DrawLine(p,cx-5,cy,cx+5,cy);
          else if(form.WindowState==FormWindowState.Maximized){g.DrawRectangle(p,cx-5,cy-3,8,8);g.DrawLine(p,cx-3,cy-5,cx+5,cy-5);g.DrawLine(p,cx+5,cy-5,cx+5,cy+3);}
          else g.DrawRectangle(p,cx-5,cy-5,10,10);
        }
      }
      using(Pen p=new Pen(C.LineSoft))g.DrawLine(p,0,Height-1,Width,Height-1);
    }
  }
}
