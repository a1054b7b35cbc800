using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Skin
{
    internal static class PageStyles
    {
        /// <summary>
        /// Tag written onto every control this class places or creates; HideText and the final hide
        /// loops in BuildConn and BuildNote use a non-null or KQ tag to leave such controls alone.
        /// </summary>
        private const string KQ = "kq";

        /// <summary>
        /// First ListView found directly inside the live page's root container; Enforce sizes its
        /// columns and UpdateEmptyStates tracks its item count.
        /// </summary>
        private static ListView list;
        /// <summary>
        /// First DataGridView found directly on the user-data page; it gets fixed minimum column
        /// widths, 44 px rows and the data empty-state overlay.
        /// </summary>
        private static DataGridView dataGrid;
        /// <summary>
        /// Created by StyleGrid, one per scroll axis, and re-laid out by Enforce on every call.
        /// </summary>
        private static SkinGridScroll dataScroll;
        private static SkinGridScroll dataHScroll;
        /// <summary>
        /// Summary cards on the live page: k1 to k3 show the three parts parsed from statLabel, and
        /// k4 shows the running or idle state.
        /// </summary>
        private static KpiCard k1;
        private static KpiCard k2;
        private static KpiCard k3;
        private static KpiCard k4;
        /// <summary>
        /// Native label whose text UpdateKpi parses; it is collapsed to 1×1 but kept so its text
        /// can still be read.
        /// </summary>
        private static Label statLabel;
        /// <summary>
        /// Native start button, read by UpdateKpi to decide whether monitoring is running.
        /// </summary>
        private static Button startBtn;
        /// <summary>
        /// Root container of the live page as found in BuildLive.
        /// </summary>
        private static Control liveRoot;
        /// <summary>
        /// Memo TextBox from the notes page and the placeholder label laid over it; Enforce shows
        /// the placeholder only while the box is empty and unfocused.
        /// </summary>
        private static TextBox memoBox;
        private static Label memoPlaceholder;
        private static SkinMemoScroll memoScroll;
        /// <summary>
        /// Timer that ticks on the UI thread and calls UpdateKpi; null after Stop.
        /// </summary>
        private static Timer dataTimer;
        private static EmptyState liveEmpty;
        private static EmptyState dataEmpty;
        /// <summary>
        /// Page currently being built; set only inside Build so Place can add parentless controls to
        /// it and can stop its parent-offset walk there.
        /// </summary>
        private static TabPage curPage;
        /// <summary>
        /// Native number labels from the connection page's statistics panel, in panel order;
        /// Enforce mirrors the first four into statVal.
        /// </summary>
        private static Label[] statLabs;
        /// <summary>
        /// Slots per page index; an empty dictionary means nothing is built yet, which is the
        /// condition both ApplyAll and Enforce test.
        /// </summary>
        private static Dictionary<int, List<Slot>> cache = new Dictionary<int, List<Slot>>();
        /// <summary>
        /// Replacement value labels on the connection page, indexed row*2+column: 0 and 1 are the
        /// phone row, 2 and 3 the emulator row.
        /// </summary>
        private static Label[] statVal = new Label[4];

        /// <summary>
        /// String lParam is marshalled as a Unicode pointer; this is used once, to send text to the
        /// search box.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        /// <summary>
        /// Entry point: the first call builds and records every page, and each call then enforces
        /// the recorded layout.
        /// </summary>
        public static void ApplyAll(TabControl tabs)
        {
            // A null control is ignored outright, so nothing is built and no timer starts.
            if (tabs == null) return;
            // Building runs only while the cache is empty; later calls only re-enforce, so
            // controls are never skinned twice.
            if (cache.Count == 0)
            {
                for (int i = 0; i < tabs.TabPages.Count; i++)
                {
                    // Build styles the page and CaptureLayout records every remaining native
                    // control; if either throws, that page keeps an empty slot list and Enforce
                    // leaves it alone, though changes made before the throw stay.
                    try { cache[i] = Build(i, tabs.TabPages[i]); CaptureLayout(tabs.TabPages[i], cache[i]); }
                    catch (Exception) { cache[i] = new List<Slot>(); }
                }
                // 400 ms polling keeps the KPI cards in step with statLabel and the start button
                // without hooking their events.
                dataTimer = new Timer();
                dataTimer.Interval = 400;
                dataTimer.Tick += delegate { UpdateKpi(); };
                dataTimer.Start();
                for (int i = 0; i < tabs.TabPages.Count; i++)
                {
                    TabPage p = tabs.TabPages[i];
                    // PagePaint draws nothing; all card backgrounds come from CardPanel controls.
                    p.Paint += PagePaint;
                    // DoubleBuffered is a protected property, so it is set through reflection; if
                    // the property is not found, the exception is swallowed and the page stays
                    // single-buffered.
                    try { typeof(TabPage).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(p, true, null); }
                    catch { }
                }
            }
            // Runs on every call, including the first, so the freshly built slots get their scaled
            // bounds immediately.
            Enforce(tabs);
        }

        /// <summary>
        /// Re-imposes the recorded layout and mirrors native state onto skins; it is safe to call
        /// repeatedly because each property is only written when it differs from the target.
        /// </summary>
        public static void Enforce(TabControl tabs)
        {
            // Before ApplyAll has built anything there are no slots to enforce.
            if (tabs == null || cache.Count == 0) return;
            // Background images are cleared again each time they reappear, so the dark backdrop is
            // never covered.
            if (tabs.BackgroundImage != null) { tabs.BackgroundImage = null; tabs.Invalidate(true); }
            foreach (TabPage p in tabs.TabPages) if (p.BackgroundImage != null) { p.BackgroundImage = null; p.Invalidate(true); }

            foreach (var kv in cache)
            {
                foreach (Slot s in kv.Value)
                {
                    // Slots can hold null when a lookup found nothing; they stay in the list but
                    // are skipped here.
                    if (s.Ctl == null) continue;
                    // Hidden native controls are pinned to their 1×1 rectangle unscaled, so any
                    // code that resizes or auto-sizes them is undone on the next call.
                    if (s.Hide)
                    {
                        if (!s.Ctl.IsDisposed && s.Ctl.Bounds != s.Rect) s.Ctl.Bounds = s.Rect;
                        continue;
                    }
                    if (s.Ctl.IsDisposed) continue;
                    // Recorded rectangles are in 1000×724 design units; ResponsiveRect scales them
                    // up when the page is larger.
                    Rectangle target = ResponsiveRect(s.Ctl, s.Rect);
                    // Assigning Bounds only on change avoids a layout and repaint on every call.
                    if (s.Ctl.Bounds != target) s.Ctl.Bounds = target;
                    // Text and Enabled flow one way, from the native button to its skin, so code
                    // that relabels or disables the native button is reflected on screen.
                    SkinButton sb = s.Ctl as SkinButton;
                    if (sb != null && sb.Target != null)
                    {
                        if (sb.Text != sb.Target.Text) { sb.Text = sb.Target.Text; sb.Invalidate(); }
                        if (sb.Enabled != sb.Target.Enabled) { sb.Enabled = sb.Target.Enabled; sb.Invalidate(); }
                    }
                    // Each remaining skin type pulls its own state from the native control it
                    // wraps.
                    SkinCheck sk = s.Ctl as SkinCheck; if (sk != null) sk.Sync();
                    SkinSlider sl = s.Ctl as SkinSlider; if (sl != null) sl.Sync();
                    SkinDate sd = s.Ctl as SkinDate; if (sd != null) sd.Sync();
                    SkinCombo sc = s.Ctl as SkinCombo; if (sc != null) sc.Sync();
                }
            }
            // 直播榜：固定前六列宽度，最后一列填满剩余宽度
            if (list != null && list.Columns.Count >= 7)
            {
                // The first six widths add up to 96+190+150+86+140+160 = 822; at the design width
                // of 944 the seventh column gets 944 − 822 = 122.
                int[] w = { 96, 190, 150, 86, 140, 160, 0 };
                int sum = 0;
                for (int i = 0; i < 6; i++)
                {
                    sum += w[i];
                    if (list.Columns[i].Width != w[i]) list.Columns[i].Width = w[i];
                }
                // ClientSize excludes the border, so the last column fills the visible area
                // exactly.
                int fill = list.ClientSize.Width - sum;
                // The last column never drops below 90 px: any client width under 912 gives 90,
                // and the list then scrolls horizontally.
                if (fill < 90) fill = 90;
                if (list.Columns[6].Width != fill) list.Columns[6].Width = fill;
            }
            // 用户数据表格列宽：按内容给出可读最小宽度，横向区域一起滚动
            if (dataGrid != null)
            {
                // Readable minimum widths for the first eight grid columns; any further columns
                // keep whatever width they have.
                int[] minw = { 216, 208, 104, 208, 46, 46, 90, 188 };
                for (int i = 0; i < dataGrid.Columns.Count && i < minw.Length; i++)
                {
                    // Header text width plus 24 px of padding: a header measuring 60 px needs 84,
                    // so column 2 keeps its 104 minimum, while a header measuring 230 px would
                    // widen column 0 from 216 to 254.
                    int need = TextRenderer.MeasureText(dataGrid.Columns[i].HeaderText, dataGrid.ColumnHeadersDefaultCellStyle.Font).Width + 24;
                    int target = Math.Max(minw[i], need);
                    // Hidden columns are left untouched.
                    if (dataGrid.Columns[i].Visible && dataGrid.Columns[i].Width != target)
                        dataGrid.Columns[i].Width = target;
                }
            }
            // Custom scroll bars are re-synced after the column widths may have changed the
            // scrollable area.
            if (dataScroll != null && !dataScroll.IsDisposed) dataScroll.SyncLayout();
            if (dataHScroll != null && !dataHScroll.IsDisposed) dataHScroll.SyncLayout();
            if (memoScroll != null && !memoScroll.IsDisposed) memoScroll.SyncLayout();
            // The memo placeholder disappears as soon as the box has focus or any text.
            if (memoPlaceholder != null && memoBox != null) memoPlaceholder.Visible = memoBox.Text.Length == 0 && !memoBox.Focused;
            UpdateEmptyStates();
            // 连接页已接收手机/模拟器数字：保留原统计文本，隐藏旧控件，只显示自绘数字
            if (statLabs != null)
            {
                // At most four native values are mirrored, matching the four statVal labels.
                for (int i = 0; i < statLabs.Length && i < 4; i++)
                {
                    Label old = statLabs[i];
                    if (old == null || old.IsDisposed) continue;
                    // Native number labels are hidden again on each call in case other code makes
                    // them visible.
                    if (old.Visible) old.Visible = false;
                    Label nv = statVal[i];
                    // The visible value is copied from the hidden native label, so whatever
                    // updates the native text also updates the drawn number.
                    if (nv != null && !nv.IsDisposed && nv.Text != old.Text) nv.Text = old.Text;
                }
            }
        }

        // ---------- 去掉所有子控件的边框/底色 ----------
        private static void DarkenLabels(Control root)
        {
            // Recursively gives every descendant the C.Card background and removes the borders of
            // panels, labels and text boxes; a BackColor setter that throws is ignored.
            foreach (Control c in root.Controls)
            {
                // Combo boxes are skipped together with their whole subtree.
                if (c is ComboBox) continue; // 下拉框保留原生自绘
                try { c.BackColor = C.Card; } catch { }
                Panel pn = c as Panel; if (pn != null) pn.BorderStyle = BorderStyle.None;
                Label lb = c as Label; if (lb != null) lb.BorderStyle = BorderStyle.None;
                TextBox tb = c as TextBox; if (tb != null) tb.BorderStyle = BorderStyle.None;
                if (c.HasChildren) DarkenLabels(c);
            }
        }

        // 清空控件已挂的 Paint 事件处理器
        private static void StripPaint(Control c)
        {
            try
            {
                // Reflection reads Control's private static EventPaint key (PaintEvent under Mono) and Component's
                // protected Events list; if either lookup fails, the exception is swallowed and no
                // handler is removed.
                FieldInfo f = typeof(Control).GetField("EventPaint", BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Control).GetField("PaintEvent", BindingFlags.Static | BindingFlags.NonPublic);
                PropertyInfo p = typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
                System.ComponentModel.EventHandlerList ev = (System.ComponentModel.EventHandlerList)p.GetValue(c, null);
                object key = f.GetValue(null);
                // The stored delegate is the combined multicast of all Paint handlers, so removing
                // it detaches every handler at once.
                Delegate d = ev[key];
                if (d != null) ev.RemoveHandler(key, d);
            }
            catch { }
        }

        /// <summary>
        /// Finds panels sized like the data page's top drag area at any depth and moves each one
        /// into a fixed drop-zone rectangle with its own painting removed.
        /// </summary>
        private static void FixDrop(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // Children are handled before the size filter, so matching panels are found at any
                // depth.
                if (c.HasChildren) FixDrop(c);
                Panel pn = c as Panel; if (pn == null || pn is CardPanel) continue;
                // Only panels 300–900 wide and 40–140 tall qualify; the 946×84 top panel that
                // BuildData places first is wider than 900, so it is left where Place put it.
                if (pn.Width < 300 || pn.Width > 900 || pn.Height < 40 || pn.Height > 140) continue; // 只处理数据页顶部拖拽区
                StripPaint(pn);
                pn.BorderStyle = BorderStyle.None;
                pn.BackColor = C.Card;
                // The rectangle is relative to the panel's own parent and is the same for every
                // match; these bounds are not recorded in a slot.
                if (pn.Parent != null) pn.Bounds = new Rectangle(26, 72, 552, 76);
            }
        }

        // 连接页：去掉背景图、亮底色和 PC 按钮
        private static void FixConn(Control root, List<Slot> l)
        {
            // Walks the connection page recursively, clearing background images, collapsing any
            // control titled PC and darkening bright label and text box backgrounds. It walks a
            // copy, as collapsing PC sends it back and so reorders root.Controls.
            foreach (Control c in new System.Collections.ArrayList(root.Controls))
            {
                try { if (c.BackgroundImage != null) c.BackgroundImage = null; } catch { }
                Panel pn = c as Panel; if (pn != null && pn.BackgroundImage != null) pn.BackgroundImage = null;
                // The match ignores case and surrounding spaces; the control becomes a Hide slot,
                // so Enforce keeps it at 1×1.
                if (c.Text != null && c.Text.Trim().ToLower() == "pc") l.Add(Hide(c));   // 去掉右上角的 PC
                // GetBrightness returns 0–1; white gives 1.0 and the default control grey
                // (240,240,240) about 0.94, and both become C.Card, while dark colours below 0.5
                // are kept.
                Label lb = c as Label; if (lb != null) { if (lb.BackColor.GetBrightness() > 0.5f) lb.BackColor = C.Card; }
                TextBox tb = c as TextBox; if (tb != null) { if (tb.BackColor.GetBrightness() > 0.5f) tb.BackColor = C.Card; }
                if (c.HasChildren) FixConn(c, l);
            }
        }

        // 直接给下拉框上色
        private static void DarkCombo(ComboBox cb)
        {
            // Turns a native combo box owner-drawn with a dark palette; the skinned SkinCombo
            // placed afterwards is what users see.
            if (cb == null) return;
            cb.FlatStyle = FlatStyle.Flat;
            // With OwnerDrawFixed every item is drawn by the DrawItem handler below, with a fixed
            // 22 px item height.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.BackColor = C.Side;
            cb.ForeColor = C.Text;
            cb.ItemHeight = 22;
            // Each call adds another handler, so calling it twice on the same combo would paint
            // each item twice.
            cb.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                ComboBox c = (ComboBox)s;
                bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using (SolidBrush b = new SolidBrush(sel ? C.Sel : C.Side))
                    e.Graphics.FillRectangle(b, e.Bounds);
                // Index −1, which is raised for the edit portion when nothing is selected, falls
                // back to the combo's own Text.
                string txt = (e.Index >= 0 && e.Index < c.Items.Count) ? c.Items[e.Index].ToString() : c.Text;
                using (SolidBrush b2 = new SolidBrush(sel ? C.GoldSoft : C.Text))
                    e.Graphics.DrawString(txt, c.Font, b2, e.Bounds.X + 6, e.Bounds.Y + 3);
            };
        }

        /// <summary>
        /// Recursively darkens only bright panels (brightness above 0.5) to C.Bg; darker panels and
        /// all other control types keep their colours.
        /// </summary>
        private static void DarkenPanels(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // Default grey (240,240,240) has a brightness of about 0.94, so a panel left at
                // the default background is darkened.
                if (c is Panel && c.BackColor.GetBrightness() > 0.5f) c.BackColor = C.Bg;
                if (c.HasChildren) DarkenPanels(c);
            }
        }

        /// <summary>
        /// Creates a slot that pins control c to rectangle r, given in page coordinates, and
        /// applies it immediately; a null control still yields a slot, which Enforce skips.
        /// </summary>
        private static Slot Place(Control c, Rectangle r)
        {
            Slot s = new Slot(); s.Ctl = c; s.Rect = r;
            if (c != null)
            {
                // The KQ tag marks the control as handled, so later hide loops and HideText leave
                // it alone.
                c.Tag = KQ;
                c.Dock = DockStyle.None; c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                // Auto-sized labels would override the bounds assigned below, so sizing is frozen.
                if (c is Label) c.AutoSize = false;
                // A control created by a skin helper has no parent yet and is placed directly on
                // the page being built.
                if (c.Parent == null && curPage != null) curPage.Controls.Add(c);
                // r 是页面坐标；控件在容器内时减去各层容器的偏移
                int dx = 0, dy = 0;
                // Offsets are summed up to the page: a control inside a panel at (20,30) asked to
                // sit at (100,100) is stored as (80,70). The offsets are taken at build time, so a
                // parent moved later shifts the child.
                for (Control p = c.Parent; p != null && p != curPage; p = p.Parent) { dx += p.Left; dy += p.Top; }
                // The slot keeps the parent-relative rectangle, which is what Enforce and
                // ResponsiveRect later scale.
                r.Offset(-dx, -dy); s.Rect = r;
                c.Bounds = r; c.BringToFront();
            }
            return s;
        }

        // 静默隐藏：1×1 + SendToBack
        private static Slot Hide(Control c)
        {
            // Collapses a control to 1×1 behind its siblings without setting Visible to false, so
            // it keeps its state, text and events for the skins and parsers that read it.
            Slot s = new Slot(); s.Ctl = c; s.Hide = true;
            if (c != null)
            {
                // Without turning AutoSize off, a label or button could grow back from 1×1.
                c.AutoSize = false;   // 1×1 不可被撑大
                c.Bounds = new Rectangle(0, 0, 1, 1);
                s.Rect = c.Bounds;
                // Going behind its siblings keeps even the 1×1 remnant covered.
                c.SendToBack();
            }
            return s;
        }
        /// <summary>
        /// Native controls now represented by a skin; BuildConn's final loop skips them so they are
        /// not also set invisible.
        /// </summary>
        private readonly static HashSet<Control> nativeTargets = new HashSet<Control>();
        // 原生控件只作为静默数据源，界面重绘全部交给皮肤控件
        private static void HideNative(Control c)
        {
            // Does the same collapse as Hide without creating a slot, and records the control in
            // nativeTargets.
            if (c == null) return;
            nativeTargets.Add(c);
            // Turning TabStop off keeps keyboard focus from landing on the invisible control.
            c.TabStop = false;
            c.AutoSize = false;
            c.Bounds = new Rectangle(0, 0, 1, 1);
            c.SendToBack();
        }

        /// <summary>
        /// Replaces a native Button with a SkinButton at r, passing kind and the colour behind it
        /// (C.Bg on open areas, C.Card inside cards in this file); the result is a Hide slot for
        /// the native button and a Place slot for the skin.
        /// </summary>
        private static SkinButton Btn(List<Slot> l, Control src, Rectangle r, string kind, Color canvas)
        {
            Button b = src as Button;
            // A missing or non-Button source adds no slots and returns null.
            if (b == null) return null;
            SkinButton sb = new SkinButton(b, kind, canvas);
            // The native button stays in the form at 1×1, and the skin mirrors its Text and
            // Enabled through Enforce.
            HideNative(b); l.Add(Hide(b)); l.Add(Place(sb, r));
            return sb;
        }

        /// <summary>
        /// Same pattern as Btn for check boxes; the SkinCheck is re-synced with the native CheckBox
        /// by Enforce.
        /// </summary>
        private static SkinCheck Chk(List<Slot> l, Control src, Rectangle r, Color canvas)
        {
            CheckBox cb = src as CheckBox;
            if (cb == null) return null;
            SkinCheck sk = new SkinCheck(cb, canvas);
            HideNative(cb); l.Add(Hide(cb)); l.Add(Place(sk, r));
            return sk;
        }

        /// <summary>
        /// Recursively hides labels whose text contains any of the keys, collapsing them to 1×1;
        /// KQ-tagged controls are skipped together with their whole subtree.
        /// </summary>
        private static void HideText(Control root, params string[] keys)
        {
            // A copy is walked, as sending a label back reorders root.Controls.
            foreach (Control c in new System.Collections.ArrayList(root.Controls))
            {
                // Because the continue happens before the recursive call, children of a tagged
                // control are never visited.
                if ((c.Tag as string) == KQ) continue;
                Label lb = c as Label;
                if (lb != null && lb.Text != null)
                {
                    // The first matching key hides the label; the remaining keys are not checked.
                    foreach (string k in keys) if (lb.Text.Contains(k))
                        { lb.Visible = false; lb.AutoSize = false; lb.Bounds = new Rectangle(0, 0, 1, 1); lb.SendToBack(); break; }
                }
                // Recursion runs for every untagged control, not only labels, so labels inside
                // panels are reached too.
                HideText(c, keys);
            }
        }

        /// <summary>
        /// Thin wrappers over U.FindIn; the two-argument form passes null as the type.
        /// </summary>
        private static Control FindLike(Control root, string key, Type t) { return U.FindIn(root, key, t); }
        private static Control FindLike(Control root, string key) { return U.FindIn(root, key, null); }

        /// <summary>
        /// Adds an auto-sized heading label straight onto the page at a fixed point; it is tagged
        /// KQ but given no slot, so Enforce never moves or scales it.
        /// </summary>
        private static Label MakeLabel(TabPage page, string text, float size, FontStyle st, Color fg, int x, int y)
        {
            Label l = new Label();
            // The BackColor is C.Bg because these headings sit on the page background, outside any
            // card.
            l.Text = text; l.AutoSize = true; l.Font = C.F(size, st); l.ForeColor = fg; l.BackColor = C.Bg; l.Tag = KQ;
            l.Location = new Point(x, y);
            // Brought to front so the bottom fill panel and the cards never cover the heading.
            page.Controls.Add(l); l.BringToFront();
            return l;
        }

        /// <summary>
        /// Only the timer is released; the cache stays filled, so a later ApplyAll only re-enforces
        /// and does not start a new timer.
        /// </summary>
        public static void Stop()
        {
            if (dataTimer != null) { dataTimer.Stop(); dataTimer.Dispose(); dataTimer = null; }
        }

        // ---------- 记下其余原生控件自己的坐标 ----------
        private static void CaptureLayout(Control root, List<Slot> slots)
        {
            // Records every native control not already in a slot at its current bounds, so Enforce
            // scales it together with the rest of the page.
            foreach (Control c in root.Controls)
            {
                // Empty-state overlays are positioned by UpdateEmptyStates, so they are kept out
                // of the slot list.
                if (c is EmptyState) continue;            // 空态控件自己管理
                bool seen = false;
                // Linear search over the existing slots; a control already placed by Place or Hide is
                // not recorded a second time.
                foreach (Slot s in slots) { if (s.Ctl == c) { seen = true; break; } }
                // Controls already collapsed to 1×1 are skipped, so hidden natives are not
                // stretched back by scaling.
                if (!seen && c.Width > 1 && c.Height > 1)
                {
                    Rectangle ideal = c.Bounds;
                    // Freezing auto-sizing keeps the label at its measured size when its text
                    // changes later.
                    if (c is Label && c.AutoSize) { c.AutoSize = false; c.Bounds = ideal; }
                    c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    Slot s = new Slot(); s.Ctl = c; s.Rect = ideal; slots.Add(s);
                }
                // Only plain panels are descended into; a CardPanel's contents are left
                // unrecorded.
                if (c is Panel && !(c is CardPanel) && c.Width > 1 && c.Height > 1) CaptureLayout(c, slots);
            }
        }

        /// <summary>
        /// Scales a design-space rectangle by the page's client size relative to 1000×724; both
        /// factors are clamped at 1, so controls grow on larger pages and never shrink.
        /// </summary>
        private static Rectangle ResponsiveRect(Control control, Rectangle r)
        {
            // A control not inside any TabPage is returned unscaled.
            Control p = control.Parent; while (p != null && !(p is TabPage)) p = p.Parent;
            TabPage page = p as TabPage; if (page == null) return r;
            // Example: a 1250×905 page gives sx = sy = 1.25, and the list slot (26,286,944,236)
            // becomes (32,358,1180,295), because Math.Round rounds halves to even (32.5 becomes
            // 32, 357.5 becomes 358). A page narrower than 1000 keeps factor 1 and scrolls
            // instead, via AutoScrollMinSize.
            double sx = Math.Max(1, page.ClientSize.Width / 1000.0), sy = Math.Max(1, page.ClientSize.Height / 724.0);
            Rectangle o = new Rectangle((int)Math.Round(r.X * sx), (int)Math.Round(r.Y * sy),
                Math.Max(1, (int)Math.Round(r.Width * sx)), Math.Max(1, (int)Math.Round(r.Height * sy)));
            // Only direct children of the page are shifted by AutoScrollPosition, which is
            // negative when scrolled; nested controls are positioned relative to their parent.
            if (control.Parent == page) o.Offset(page.AutoScrollPosition);
            return o;
        }

        /// <summary>
        /// Shows an overlay over the live list or the data grid while it has no rows, and
        /// re-positions it on every call.
        /// </summary>
        private static void UpdateEmptyStates()
        {
            // Each overlay is only handled if both it and its host exist and the host is not
            // disposed.
            if (liveEmpty != null && list != null && !list.IsDisposed)
            {
                liveEmpty.Visible = list.Items.Count == 0 && list.Visible;
                // The overlay skips the top 40 px of the list and 1 px on each side; for the list
                // at (26,286,944,236) it becomes (27,326,942,194). Bounds are updated even while
                // the overlay is hidden.
                liveEmpty.Bounds = new Rectangle(list.Left + 1, list.Top + 40, Math.Max(1, list.Width - 2), Math.Max(1, list.Height - 42));
                if (liveEmpty.Visible) liveEmpty.BringToFront();
            }
            // The data overlay works the same way but uses the grid's column header height for its
            // top offset.
            if (dataEmpty != null && dataGrid != null && !dataGrid.IsDisposed)
            {
                bool has = false;
                // The grid's blank new-row placeholder does not count as data.
                foreach (DataGridViewRow r in dataGrid.Rows) if (!r.IsNewRow) { has = true; break; }
                dataEmpty.Visible = !has && dataGrid.Visible;
                // With the 44 px header from StyleGrid, a grid at (26,240,944,392) gives an
                // overlay at (27,285,942,346).
                dataEmpty.Bounds = new Rectangle(dataGrid.Left + 1, dataGrid.Top + dataGrid.ColumnHeadersHeight + 1,
                    Math.Max(1, dataGrid.Width - 2), Math.Max(1, dataGrid.Height - dataGrid.ColumnHeadersHeight - 2));
                if (dataEmpty.Visible) dataEmpty.BringToFront();
            }
        }

        /// <summary>
        /// Makes a drawn overlay label accept drops on behalf of the native drop target; nothing is
        /// wired if the target is null or does not allow drops.
        /// </summary>
        private static void ForwardDrop(Control overlay, Control target)
        {
            // The check reads AllowDrop once, when wiring; a target that enables drops later is
            // not picked up.
            if (target == null || !target.AllowDrop) return;
            overlay.AllowDrop = true;
            // Each overlay event invokes the target's matching protected handler with the same
            // DragEventArgs object, so an Effect set by the target's handlers is the one the
            // overlay reports.
            overlay.DragEnter += delegate(object sender, DragEventArgs e) { ForwardDrag(target, "OnDragEnter", e); };
            overlay.DragOver += delegate(object sender, DragEventArgs e) { ForwardDrag(target, "OnDragOver", e); };
            overlay.DragDrop += delegate(object sender, DragEventArgs e) { ForwardDrag(target, "OnDragDrop", e); };
        }
        /// <summary>
        /// Invokes a protected Control method by name through reflection; a name that is not found,
        /// or a disposed target, does nothing.
        /// </summary>
        private static void ForwardDrag(Control target, string method, DragEventArgs e)
        {
            // The lookup runs on every forwarded event.
            MethodInfo m = typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            if (m != null && !target.IsDisposed) m.Invoke(target, new object[] { e });
        }

        // ---------- 每个标签页 ----------
        private static List<Slot> Build(int idx, TabPage page)
        {
            // Prepares the page as a scrolling dark canvas, runs the builder for its index, then
            // adds the empty-state overlay.
            List<Slot> l = new List<Slot>();
            page.BackColor = C.Bg;
            page.BackgroundImage = null;
            // With AutoScrollMinSize set, a window smaller than the canvas scrolls the page
            // instead of squeezing it.
            page.AutoScroll = true;
            page.AutoScrollMinSize = new Size(996, 724);  // 窗口小于画布时滚动而不是压扁画布
            // The full-page fill panel is disabled so it takes no input, and it is anchored on all
            // sides so it follows the page size.
            Panel fill = new Panel();      // 最底下一层底色
            fill.Tag = KQ; fill.Enabled = false; fill.BackColor = C.Bg;
            // The initial bounds use the page's size at build time; the anchors then keep it sized
            // from there on.
            fill.Bounds = new Rectangle(0, 0, page.Width, page.Height);
            fill.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            page.Controls.Add(fill); fill.SendToBack();

            // The finally block clears curPage even if a builder throws, so Place never adds to or
            // measures against a stale page.
            curPage = page;
            try
            {
                // Index 0 is the live page, 1 user data and 2 the connection page; every other
                // index, not only 3, goes to BuildNote.
                if (idx == 0) BuildLive(page, l);
                else if (idx == 1) BuildData(page, l);
                else if (idx == 2) BuildConn(page, l);
                else BuildNote(page, l);
            }
            finally { curPage = null; }
            // Builders send their cards to the back, which would place them under the fill panel,
            // so the fill is sent back once more to stay the lowest layer.
            fill.SendToBack();

            // Runs after building, so panels the builders left bright are darkened as well.
            DarkenPanels(page);
            // 空态提示
            if (idx == 0 && list != null) { liveEmpty = new EmptyState("暂无监测记录", "选择监测名单后，点击右上角「开始监测」"); list.Parent.Controls.Add(liveEmpty); }
            // Each overlay is added to its host's parent so that the coordinates computed by
            // UpdateEmptyStates share the host's coordinate space; neither overlay is given a
            // slot.
            if (idx == 1 && dataGrid != null) { dataEmpty = new EmptyState("还没有用户数据", "从电脑选择表格，或将表格拖入上方区域"); dataGrid.Parent.Controls.Add(dataEmpty); }
            return l;
        }

        // ---------- 第1张：直播监测 ----------
        private static void BuildLive(TabPage page, List<Slot> l)
        {
            // The page's first child is treated as the container of all live-page controls; if the
            // page has no children, nothing is styled and list stays null.
            Control root = null;
            if (page.Controls.Count > 0) root = page.Controls[0];
            if (root == null) return;
            // Dock is removed before the slot is made so Enforce's bounds are not overridden by
            // docking.
            root.Dock = DockStyle.None; root.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // The root is pinned to the full 1000×724 canvas, and its children are later placed in
            // its coordinates.
            l.Add(Place(root, new Rectangle(0, 0, 1000, 724)));
            root.BackColor = C.Bg;
            // Stored for reference; the lookups below work on the local variable root.
            liveRoot = root;

            // 统计说明文字：藏掉，仍作为 KPI 的数据源
            statLabel = FindLike(root, "本次新增", typeof(Label)) as Label;
            // 直播榜
            foreach (Control c in root.Controls) if (c is ListView) { list = (ListView)c; break; }
            // The label is only collapsed and its text keeps changing, which is what UpdateKpi
            // parses; list is the first ListView directly in root.
            l.Add(Hide(statLabel));
            // 消息气泡：藏掉
            Control bv = null; foreach (Control c in root.Controls) if (c.GetType().Name == "BigView") bv = c;
            // Matching is by runtime type name; without a break, the last BigView in the
            // collection is the one collapsed.
            l.Add(Hide(bv));

            // Both lookups are passed to Btn even when null, which then adds nothing.
            Control start = FindLike(root, "开始监测", typeof(Button));
            Control stop  = FindLike(root, "停止", typeof(Button));
            // 这是“停止演示”按钮，别误当成“停止监测”
            if (stop != null && stop.Text.Contains("演示")) stop = null;
            // Kept as the native button because its Enabled and Text are what UpdateKpi reads.
            startBtn = start as Button;
            // Start and stop sit in the top-right corner, to the right of the two demo buttons at
            // x 560 and 660.
            Btn(l, start, new Rectangle(858, 8, 114, 38), "p", C.Bg);
            Btn(l, stop,  new Rectangle(760, 8, 90, 38), "s", C.Bg);
            Btn(l, FindLike(root, "模拟演示", typeof(Button)), new Rectangle(560, 8, 92, 38), "g", C.Bg);
            Btn(l, FindLike(root, "停止演示", typeof(Button)), new Rectangle(660, 8, 92, 38), "g", C.Bg);
            Btn(l, FindLike(root, "刷新名单", typeof(Button)), new Rectangle(26, 172, 96, 34), "s", C.Bg);
            Control hint = FindLike(root, "切换日期选择监测的用户", typeof(Label));
            l.Add(Place(hint, new Rectangle(278, 178, 170, 22)));
            if (hint != null) { hint.Font = C.F(7f, FontStyle.Regular); hint.ForeColor = C.Dim; }
            Btn(l, FindLike(root, "复制", typeof(Button)), new Rectangle(456, 172, 56, 34), "s", C.Bg);
            Btn(l, FindLike(root, "置顶", typeof(Button)), new Rectangle(520, 172, 56, 34), "s", C.Bg);
            Btn(l, FindLike(root, "模拟器直连", typeof(Button)), new Rectangle(584, 172, 126, 34), "s", C.Bg);
            Btn(l, FindLike(root, "查看日志", typeof(Button)), new Rectangle(718, 172, 80, 34), "g", C.Bg);

            // Only the first ComboBox directly in root is handled.
            ComboBox cb = null; foreach (Control c in root.Controls) if (c is ComboBox) { cb = (ComboBox)c; break; }
            // The native combo is owner-drawn dark first and then collapsed behind a SkinCombo,
            // which is synced by Enforce.
            DarkCombo(cb);
            // The native combo is collapsed and recorded in nativeTargets; the SkinCombo slot
            // starts at (130,174), next to the refresh-list button.
            if (cb != null) { SkinCombo scb = new SkinCombo(cb); HideNative(cb); l.Add(Hide(cb)); l.Add(Place(scb, new Rectangle(130, 174, 140, 30))); }
            // 复选/滑块改为与主背景一致的皮肤控件
            Chk(l, FindLike(root, "声音提醒", typeof(CheckBox)), new Rectangle(656, 236, 122, 24), C.Bg);
            // The volume caption is collapsed; the slider placed below takes its spot.
            l.Add(Hide(FindLike(root, "音量", typeof(Label))));
            List<TrackBar> tbs = new List<TrackBar>();
            // TrackBars are gathered into a separate list first, because HideNative reorders
            // root.Controls with SendToBack.
            foreach (Control c in root.Controls) if (c is TrackBar) tbs.Add((TrackBar)c);
            foreach (TrackBar tb in tbs)
            {
                // Every TrackBar gets its own slider, and all sliders are placed at the same
                // rectangle.
                SkinSlider sl = new SkinSlider(tb); HideNative(tb);
                l.Add(Hide(tb)); l.Add(Place(sl, new Rectangle(790, 232, 178, 30)));
            }
            // These Place calls move existing labels into fixed design positions; a label that is not
            // found yields an empty slot.
            l.Add(Place(FindLike(root, "●", typeof(Label)), new Rectangle(26, 210, 14, 20)));
            l.Add(Place(FindLike(root, "检测所选", typeof(Label)), new Rectangle(44, 208, 516, 22)));
            l.Add(Place(FindLike(root, "日志：", typeof(Label)), new Rectangle(26, 236, 320, 18)));
            l.Add(Place(FindLike(root, "提醒功能可能漏报", typeof(Label)), new Rectangle(572, 208, 388, 22)));
            // The list occupies the area inside listCard, which is laid out 12 px larger on each
            // side at (14,270).
            if (list != null) l.Add(Place(list, new Rectangle(26, 286, 944, 236)));
            l.Add(Place(FindLike(root, "已屏蔽", typeof(Label)), new Rectangle(26, 540, 700, 22)));
            l.Add(Hide(FindLike(root, "A-", typeof(Button))));
            l.Add(Hide(FindLike(root, "A+", typeof(Button))));
            List<Control> rv = new List<Control>();
            // Every RecordView is given the same rectangle inside the log card.
            foreach (Control c in root.Controls) if (c.GetType().Name == "RecordView") rv.Add(c);
            foreach (Control c in rv) { c.BackColor = C.Card; l.Add(Place(c, new Rectangle(28, 610, 940, 84))); }
            // 榜单与提醒：自绘卡片垫底
            CardPanel listCard = new CardPanel(); listCard.Title = "";
            // Both cards are added to root and sent to the back, so they sit behind the list and
            // the log views but above root's own background.
            root.Controls.Add(listCard);
            l.Add(Place(listCard, new Rectangle(14, 270, 968, 268))); listCard.SendToBack();
            // An empty Title on the list card and a titled log card; both cards get slots, so they
            // scale with their contents.
            CardPanel logCard = new CardPanel(); logCard.Title = "实时提醒";
            root.Controls.Add(logCard);
            l.Add(Place(logCard, new Rectangle(14, 568, 968, 140))); logCard.SendToBack();

            // 其余未单独处理的标签统一配色
            foreach (Control c in root.Controls)
                if (c is Label) { c.BackColor = C.Bg; if (c.ForeColor.ToArgb() == Color.Black.ToArgb()) c.ForeColor = C.Dim; }
            // SetWindowTheme goes through the Native helper after owner-drawing is set up; any
            // exception is ignored and only the theme is lost.
            if (list != null) { StyleList(list); try { Native.SetWindowTheme(list.Handle, "DarkMode_Explorer", null); } catch { } }

            // 顶部 TITLE
            MakeLabel(page, "直播监测", 16f, FontStyle.Bold, C.Text, 26, 8);
            // Headings are added to the page itself, not to root, so they lie on top of root and
            // do not scale.
            MakeLabel(page, "实时抓取直播间贡献榜 · 名单内外差异提醒", 8.5f, FontStyle.Regular, C.Dim, 28, 48);

            // KPI 条
            k1 = new KpiCard(); k1.Accent = C.Ok;
            // The accent colours distinguish new (C.Ok), today (C.Gold), deleted (C.Bad) and state
            // (C.GoldSoft).
            k2 = new KpiCard(); k2.Accent = C.Gold;
            k3 = new KpiCard(); k3.Accent = C.Bad;
            k4 = new KpiCard(); k4.Accent = C.GoldSoft;
            // Four fixed cards fill the 26–972 design row between the headings and the toolbar;
            // they have no slots and keep these bounds.
            k1.Bounds = new Rectangle(26, 88, 228, 80);
            k2.Bounds = new Rectangle(264, 88, 228, 80);
            k3.Bounds = new Rectangle(502, 88, 228, 80);
            k4.Bounds = new Rectangle(740, 88, 232, 80);
            // Added to the page above root, then brought to front so root's children never cover
            // them.
            page.Controls.Add(k1); page.Controls.Add(k2); page.Controls.Add(k3); page.Controls.Add(k4);
            k1.BringToFront(); k2.BringToFront(); k3.BringToFront(); k4.BringToFront();
            // k4 starts idle until the first UpdateKpi call overwrites it.
            k4.Set("监测状态", "待机");
            // Filled once immediately, so the cards show values before the first timer tick.
            UpdateKpi();
            page.Invalidate(true);
        }

        /// <summary>
        /// Parses statLabel into up to three label/value pairs for k1–k3 and derives the running
        /// state for k4; any exception is swallowed so the timer keeps ticking.
        /// </summary>
        private static void UpdateKpi()
        {
            try
            {
                // Before BuildLive has found statLabel and created the cards, nothing is updated.
                if (statLabel == null || k1 == null) return;
                string[] lab = { "本次新增", "今日新增", "删除" };
                string[] val = { "0", "0", "0" };
                // Defaults stay in place for any part that cannot be parsed, so an empty text
                // shows three zeros under the default captions.
                string txt = (statLabel.Text == null) ? "" : statLabel.Text;
                // Parts are split on the middle dot, and only the first three are used.
                string[] parts = txt.Split(new[] { '·' });
                for (int i = 0; i < parts.Length && i < 3; i++)
                {
                    string s = parts[i].Trim();
                    // The value is taken after the last space: for the part "本次新增 3" the caption
                    // is 本次新增 and the value is 3.
                    int sp = s.LastIndexOf(' ');
                    // A part with no space, or with one only at position 0, keeps its default
                    // caption and 0.
                    if (sp > 0) { lab[i] = s.Substring(0, sp).Trim(); val[i] = s.Substring(sp + 1).Trim(); }
                }
                k1.Set(lab[0], val[0]); k2.Set(lab[1], val[1]); k3.Set(lab[2], val[2]);
                if (k4 != null)
                {
                    bool on = false;
                    // Running is assumed when the native start button is disabled or its text
                    // contains 中; a missing button means idle.
                    if (startBtn != null) on = !startBtn.Enabled || startBtn.Text.Contains("中");
                    k4.Set("监测状态", on ? "运行中" : "待机");
                }
            }
            catch { }
        }

        // ---------- 第2张：用户数据 ----------
        private static void BuildData(TabPage page, List<Slot> l)
        {
            // 顶部拖放面板
            foreach (Control c in page.Controls)
                if (c is Panel && !(c is CardPanel) && c.Top >= 40 && c.Top <= 130 && c.Width > 300)
                { c.Dock = DockStyle.None; ((Panel)c).BorderStyle = BorderStyle.None; StripPaint(c); l.Add(Place(c, new Rectangle(24, 68, 946, 84))); c.SendToBack(); }
            // 「数据明细 / 导入表格」原标题藏掉，换自绘卡片标题
            l.Add(Hide(FindLike(page, "数据明细", typeof(Label))));
            // Both collapsed captions are pinned at 1×1 by Enforce; HideText later also collapses
            // any other label still containing these words.
            l.Add(Hide(FindLike(page, "导入表格", typeof(Label))));
            // 拖拽区面板归位
            FixDrop(page);
            // The control whose text contains 把导出的表格 is the native drop target; ForwardDrop later
            // routes the drawn labels' drags to it.
            Control drop = FindLike(page, "把导出的表格");
            l.Add(Place(drop, new Rectangle(30, 70, 930, 80)));
            // 关掉 AutoSize 并清空 Paint 事件，避免残留文字被重画
            if (drop != null)
            {
                // With AutoSize off, the bounds from Place stick.
                drop.AutoSize = false;
                StripPaint(drop);
            }
            // Centring and border removal apply only when the drop control is a Label.
            Label dropEl = drop as Label;
            if (dropEl != null) { dropEl.TextAlign = ContentAlignment.MiddleCenter; dropEl.BorderStyle = BorderStyle.None; }

            // 顶部拖拽块：自绘圆角卡片垫底
            CardPanel dropCard = new CardPanel(); dropCard.Title = ""; dropCard.Tag = KQ;
            // This background card has no slot, so Enforce does not move or scale it.
            dropCard.Bounds = new Rectangle(14, 72, 968, 86);
            page.Controls.Add(dropCard); dropCard.SendToBack();
            // The drop control's own text is painted in C.Card so it blends into the card; the
            // drawn dz labels carry the visible wording instead.
            if (drop != null) { drop.BackColor = C.Card; drop.ForeColor = C.Card; drop.BringToFront(); }
            // The background is later reset to C.Card at the end of BuildData, overriding
            // Transparent.
            if (drop != null) { drop.BackColor = Color.Transparent; drop.ForeColor = C.Card; drop.Font = C.F(9.5f, FontStyle.Regular); }

            // 搜索框外框：自绘圆角面板
            CardPanel findBox = new CardPanel(); findBox.Title = "";
            // The frame is brought to the front first; the search TextBox placed next is brought
            // to front after it by Place, so the box stays visible inside the frame.
            findBox.Bounds = new Rectangle(20, 158, 276, 36);
            page.Controls.Add(findBox); findBox.BringToFront();
            // The native 搜索 caption is collapsed.
            Control searchCaption = FindLike(page, "搜索", typeof(Label));
            l.Add(Hide(searchCaption));   // 藏掉原「搜索」字标
            // 「从电脑选择表格」/「添加固定提醒」/「固定提醒名单」：皮肤按钮
            Btn(l, FindLike(page, "从电脑选择表格", typeof(Button)), new Rectangle(824, 8, 148, 38), "p", C.Bg);
            // These two buttons sit inside the drop card, so their background colour is C.Card
            // instead of C.Bg.
            Btn(l, FindLike(page, "添加固定提醒", typeof(Button)), new Rectangle(600, 92, 146, 36), "s", C.Card);
            Btn(l, FindLike(page, "固定提醒名单", typeof(Button)), new Rectangle(756, 92, 202, 36), "s", C.Card);
            // 搜索输入：第一个 TextBox 去边框放进圆角面板，并设置占位提示
            TextBox searchBox = null; foreach (Control c in page.Controls) if (c is TextBox) { searchBox = (TextBox)c; break; }
            // The first TextBox directly on the page is taken as the search box and placed inside
            // findBox with a 10 px inset.
            l.Add(Place(searchBox, new Rectangle(30, 166, 256, 26)));
            if (searchBox != null)
            {
                searchBox.BorderStyle = BorderStyle.None;
                // C.CardHi sets the search box apart from the surrounding card.
                searchBox.BackColor = C.CardHi;
                searchBox.ForeColor = C.Text;
            }
            if (searchBox != null)
            {
                // Reading Handle makes sure the native edit window exists before the message is
                // sent to it.
                IntPtr h = searchBox.Handle;
                try { SendMessage(h, 0x1501, new IntPtr(1), "搜索昵称 / 快手号 / 直播间"); } catch { }
            }

            // 日期筛选 + 复选
            Chk(l, FindLike(page, "日期筛选", typeof(CheckBox)), new Rectangle(306, 167, 106, 24), C.Bg);
            // 日期框：藏掉原件，用自绘 SkinDate 接管
            DateTimePicker dp = null;
            // Only the first DateTimePicker is skinned; SkinDate shows its value and Enforce
            // re-syncs it.
            foreach (Control c in page.Controls) if (c is DateTimePicker) { dp = (DateTimePicker)c; break; }
            // The native picker is collapsed and recorded in nativeTargets, and the SkinDate slot
            // sits between the two filter checkboxes.
            if (dp != null) { SkinDate sd = new SkinDate(dp); HideNative(dp); l.Add(Hide(dp)); l.Add(Place(sd, new Rectangle(418, 162, 120, 32))); }
            Chk(l, FindLike(page, "已批作业筛选", typeof(CheckBox)), new Rectangle(548, 167, 144, 24), C.Bg);
            // Refresh, export and clear form a row of equal 66 px buttons spaced 72 px apart.
            Btn(l, FindLike(page, "刷新", typeof(Button)), new Rectangle(700, 162, 66, 32), "s", C.Bg);
            Btn(l, FindLike(page, "导出", typeof(Button)), new Rectangle(772, 162, 66, 32), "s", C.Bg);
            Btn(l, FindLike(page, "清空", typeof(Button)), new Rectangle(844, 162, 66, 32), "s", C.Bg);
            l.Add(Hide(FindLike(page, "筛选", typeof(Label))));

            // 表格：放进自绘卡片
            if (dataGrid == null) foreach (Control c in page.Controls) if (c is DataGridView) { dataGrid = (DataGridView)c; break; }
            // dataGrid is looked up only if it is still unset, then pinned inside dataCard, which
            // starts 12 px further out.
            if (dataGrid != null) l.Add(Place(dataGrid, new Rectangle(26, 240, 944, 392)));

            l.Add(Place(FindLike(page, "显示"), new Rectangle(26, 640, 700, 22)));
            l.Add(Place(FindLike(page, "数据存档"), new Rectangle(26, 668, 944, 24)));
            foreach (Control c in page.Controls)
                if (c is Label) { c.BackColor = (c.Text.StartsWith("显示") || c.Text.StartsWith("数据存档")) ? C.Card : C.Bg; c.ForeColor = C.Dim; }
            // The loop above sets every label, including the drop label, to C.Dim, so the drop
            // text is reset to blend into the card again.
            if (drop != null) drop.ForeColor = C.Card;
            // This overrides the Transparent background set earlier.
            if (drop != null) drop.BackColor = C.Card;

            // Styling also creates the two custom scroll bars; a failure of the theme call is
            // ignored.
            if (dataGrid != null) { StyleGrid(dataGrid); try { Native.SetWindowTheme(dataGrid.Handle, "DarkMode_Explorer", null); } catch { } }

            // 拖拽块文案（自绘，拖拽事件转发给原生拖放面板）
            Label dz = new Label();
            // The drawn text sits on top of the native drop label and is not in a slot, so it
            // keeps these fixed bounds.
            dz.Tag = KQ; dz.Text = "把表格拖到这里，或点右上角「从电脑选择表格」";
            dz.AutoSize = false;
            dz.TextAlign = ContentAlignment.MiddleCenter;
            dz.Bounds = new Rectangle(34, 80, 520, 30);
            dz.Font = C.F(9.5f, FontStyle.Regular); dz.ForeColor = C.Text2; dz.BackColor = C.Card; dz.TextAlign = ContentAlignment.MiddleLeft;
            page.Controls.Add(dz); dz.BringToFront();
            // Drags over this label are handed to the native drop control, so dropping a file on
            // the text works like dropping it on the original area.
            ForwardDrop(dz, drop);
            Label dz2 = new Label();
            // The second line forwards drops to the same target.
            dz2.Tag = KQ; dz2.Text = "一次可选多个 · 全部保留 · 不去重";
            dz2.AutoSize = false;
            dz2.TextAlign = ContentAlignment.MiddleCenter;
            dz2.Bounds = new Rectangle(34, 106, 520, 26);
            dz2.Font = C.F(8.5f, FontStyle.Regular); dz2.ForeColor = C.Dim; dz2.BackColor = C.Card; dz2.TextAlign = ContentAlignment.MiddleLeft;
            page.Controls.Add(dz2); dz2.BringToFront();
            ForwardDrop(dz2, drop);

            // 自绘卡片包住表格，送进最底
            CardPanel dataCard = new CardPanel(); dataCard.Title = "数据明细";
            // The data card is the bottommost card, framing the grid area from y 206 to 684.
            dataCard.Bounds = new Rectangle(14, 206, 968, 478);
            page.Controls.Add(dataCard); dataCard.SendToBack();

            // Catches any further labels with these words, except those tagged KQ and their
            // children.
            HideText(page, "数据明细", "导入表格");
            // 自绘页头 + 副标题
            MakeLabel(page, "用户数据", 16f, FontStyle.Bold, C.Text, 26, 2);
            // The page headings are added last, so they are above every other control.
            MakeLabel(page, "导入表格 · 筛选 · 导出，全部保留不去重", 8.5f, FontStyle.Regular, C.Dim, 28, 42);
        }

        // ---------- 第3张：连接设置 ----------
        private static void BuildConn(TabPage page, List<Slot> l)
        {
            // The top-level captions are collapsed; the titled cards added below replace them.
            l.Add(Hide(FindLike(page, "手机同步设置")));
            l.Add(Hide(FindLike(page, "模拟器连接", typeof(Label))));
            // The waiting-for-connection status is placed as the first line of the sync card.
            l.Add(Place(FindLike(page, "等待连接"), new Rectangle(32, 126, 500, 34)));

            // 「已接收手机/已接收模拟器」统计面板：原生数字 Label 保留为数据源并隐藏，改由自绘行显示
            Control statPanel = null;
            // The first Panel directly on the page is taken as the statistics panel.
            foreach (Control c in page.Controls) if (c is Panel) { statPanel = c; break; }
            if (statPanel != null)
            {
                // 原生面板里的 Label，以数字开头的是统计值
                List<Label> ls = new List<Label>();
                // Only labels that are direct children of that panel are collected.
                foreach (Control c in statPanel.Controls) { Label lb = c as Label; if (lb != null) ls.Add(lb); }
                List<Label> vals = new List<Label>();
                // A label whose trimmed text starts with an ASCII digit counts as a value; for
                // example, 12 qualifies and 今日 does not.
                foreach (Label lb in ls) { string t = (lb.Text == null) ? "" : lb.Text.Trim(); if (t.Length > 0 && t[0] >= '0' && t[0] <= '9') vals.Add(lb); }
                // Order follows the panel's control collection, which decides which native value
                // feeds which of the four drawn numbers.
                statLabs = vals.ToArray();

                // Every native label in the panel is hidden and collapsed, both values and
                // captions; Enforce keeps the value labels hidden.
                foreach (Label lb in ls) { lb.Visible = false; lb.Bounds = new Rectangle(0, 0, 1, 1); }
                // Removing the panel's Paint handlers keeps its old drawing from showing through
                // the new rows.
                StripPaint(statPanel); statPanel.BackColor = C.Card;
                // 两行：「接收」标题 + 总数 + 今日数
                for (int r = 0; r < 2; r++)
                {
                    // Two rows 34 px apart: the phone row at y 5 and the emulator row at y 39.
                    int y = (r == 0) ? 5 : 39;
                    Label lab = new Label();
                    lab.Text = (r == 0) ? "已接收手机" : "已接收模拟器";
                    lab.Tag = KQ; lab.Font = C.F(9f, FontStyle.Regular); lab.ForeColor = C.Dim; lab.BackColor = C.Card; lab.AutoSize = false;
                    lab.Bounds = new Rectangle(12, y, 128, 28); lab.TextAlign = ContentAlignment.MiddleLeft;
                    statPanel.Controls.Add(lab);
                    Label today = new Label();
                    today.Text = "今日"; today.Tag = KQ; today.Font = C.F(9f, FontStyle.Regular); today.ForeColor = C.Dim; today.BackColor = C.Card; today.AutoSize = false;
                    today.Bounds = new Rectangle(252, y, 44, 28); today.TextAlign = ContentAlignment.MiddleLeft;
                    statPanel.Controls.Add(today);
                    // Column x positions: 146 for the running total and 298 for today's count,
                    // right after the 今日 caption that ends at x 296.
                    int[] xs = { 146, 298 };
                    for (int c = 0; c < 2; c++)
                    {
                        Label val = new Label();
                        val.Text = "0"; val.Tag = KQ; val.Font = C.F(12f, FontStyle.Bold); val.ForeColor = C.Ok; val.BackColor = C.Card; val.AutoSize = false;
                        val.Bounds = new Rectangle(xs[c], y - 2, 58, 32); val.TextAlign = ContentAlignment.MiddleLeft;
                        statPanel.Controls.Add(val);
                        // This index matches the order in which Enforce copies statLabs: r=0,c=0
                        // gives 0 and r=1,c=1 gives 3.
                        statVal[r * 2 + c] = val;
                        Label unit = new Label();
                        unit.Text = "条"; unit.Tag = KQ; unit.Font = C.F(9.5f, FontStyle.Regular); unit.ForeColor = C.Mute; unit.BackColor = C.Card; unit.AutoSize = false;
                        // The unit label starts right after the 58 px value box, for example at
                        // 146+58 = 204.
                        unit.Bounds = new Rectangle(xs[c] + 58, y, 22, 28); unit.TextAlign = ContentAlignment.MiddleLeft;
                        statPanel.Controls.Add(unit);
                    }
                }
            }
            // The panel is added to the slot list even when null, in which case Enforce skips it.
            l.Add(Place(statPanel, new Rectangle(32, 160, 512, 74)));
            // Controls on this page sit inside cards, so the skins are given C.Card as their
            // background.
            Chk(l, FindLike(page, "主动拉取数据", typeof(CheckBox)), new Rectangle(32, 246, 160, 24), C.Card);
            Btn(l, FindLike(page, "手动手机IP", typeof(Button)), new Rectangle(200, 242, 112, 32), "s", C.Card);
            l.Add(Place(FindLike(page, "选择电脑网卡"), new Rectangle(32, 284, 512, 22)));
            ComboBox cb = null; foreach (Control c in page.Controls) if (c is ComboBox) { cb = (ComboBox)c; break; }
            // Same treatment as on the live page: the first ComboBox is owner-drawn dark and then
            // covered by a SkinCombo.
            DarkCombo(cb);
            // The native combo is collapsed and recorded in nativeTargets; the skin spans 372 px,
            // leaving room for the refresh button at x 416.
            if (cb != null) { SkinCombo scb = new SkinCombo(cb); HideNative(cb); l.Add(Hide(cb)); l.Add(Place(scb, new Rectangle(32, 310, 372, 30))); }
            Btn(l, FindLike(page, "刷新网卡", typeof(Button)), new Rectangle(416, 309, 106, 32), "s", C.Card);

            // 右栏：手机端填写
            l.Add(Place(FindLike(page, "手机端", typeof(Label)), new Rectangle(594, 126, 360, 24)));
            TextBox ip = null;
            // 地址框：深色块 + 金色字
            foreach (Control c in page.Controls) if (c is TextBox && c.Text != null && c.Text.Contains(":")) { ip = (TextBox)c; break; }
            // The address box is the first TextBox whose text contains a colon; if none qualifies,
            // the slot holds null.
            l.Add(Place(ip, new Rectangle(594, 150, 226, 30)));
            if (ip != null)
            {
                ip.BorderStyle = BorderStyle.None;
                // With the selection cleared and TabStop off, the address is not shown highlighted
                // and is skipped by the Tab key.
                ip.BackColor = C.Side;
                ip.ForeColor = C.GoldSoft;
                ip.SelectionStart = 0;
                ip.SelectionLength = 0;
                ip.TabStop = false;
            }
            Btn(l, FindLike(page, "复制地址", typeof(Button)), new Rectangle(830, 148, 122, 34), "s", C.Card);
            Btn(l, FindLike(page, "连接自检", typeof(Button)), new Rectangle(594, 198, 86, 34), "s", C.Card);
            Btn(l, FindLike(page, "重新监听", typeof(Button)), new Rectangle(686, 198, 86, 34), "s", C.Card);
            Btn(l, FindLike(page, "修复防火墙", typeof(Button)), new Rectangle(778, 198, 92, 34), "s", C.Card);
            Btn(l, FindLike(page, "清空占用", typeof(Button)), new Rectangle(876, 198, 84, 34), "s", C.Card);
            l.Add(Place(FindLike(page, "最近连接"), new Rectangle(594, 244, 360, 22)));
            // This runs after the explicit placements, so any control titled PC is collapsed
            // wherever it sits, and bright backgrounds are darkened throughout the page.
            FixConn(page, l);   // 去掉面板底的大图片 和 顶部 "PC"
            // 提示/路径等标签与文本框：同一张卡片里的提示用一致的字号与灰色
            Control hint = FindLike(page, "手机和电脑连同一个"); if (hint != null) hint.Font = C.F(8.5f, FontStyle.Regular);
            // The tall 116 px box leaves room for the multi-line help text in the smaller font.
            l.Add(Place(hint, new Rectangle(594, 264, 364, 116)));
            l.Add(Place(FindLike(page, "未连接", typeof(Label)), new Rectangle(196, 404, 220, 30)));
            l.Add(Place(FindLike(page, "ADB 路径", typeof(Label)), new Rectangle(32, 450, 300, 24)));
            TextBox ad = null;
            // The path box is the first TextBox containing adb, ignoring case.
            foreach (Control c in page.Controls) if (c is TextBox && c.Text != null && c.Text.ToLower().Contains("adb")) { ad = (TextBox)c; break; }
            l.Add(Place(ad, new Rectangle(32, 476, 690, 28)));
            if (ad != null)
            {
                // Same read-only styling as the address box, with C.Text2 text.
                ad.Font = C.F(9f, FontStyle.Regular);
                ad.BorderStyle = BorderStyle.None;
                ad.BackColor = C.Side;
                ad.ForeColor = C.Text2;
                // Selection is cleared and Tab is skipped here too.
                ad.SelectionStart = 0;
                ad.SelectionLength = 0;
                ad.TabStop = false;
            }
            // These buttons line the bottom card from x 32 onward, below the ADB path.
            Btn(l, FindLike(page, "自动找 ADB", typeof(Button)), new Rectangle(732, 474, 132, 32), "s", C.Card);
            Btn(l, FindLike(page, "模拟器内填", typeof(Button)), new Rectangle(32, 518, 236, 36), "s", C.Card);
            Btn(l, FindLike(page, "重新连接", typeof(Button)), new Rectangle(276, 518, 100, 36), "s", C.Card);
            Btn(l, FindLike(page, "检测模拟器", typeof(Button)), new Rectangle(384, 518, 106, 36), "s", C.Card);
            l.Add(Place(FindLike(page, "模拟器通过 ADB"), new Rectangle(32, 566, 900, 40)));
            foreach (Control c in page.Controls)
                if (c is Label) { c.BackColor = C.Card; if (c.ForeColor.ToArgb() == Color.Black.ToArgb()) c.ForeColor = C.Dim; }

            // 连接页三大区 = 圆角自绘卡片：
            CardPanel syncCard = new CardPanel();
            syncCard.Title = "手机同步";
            // The three cards divide the page into a left column 14–562, a right column 576–972
            // and a full-width lower band; each is tagged KQ so the hide loop below keeps it.
            syncCard.Bounds = new Rectangle(14, 84, 548, 300);   // 左栏 14~562
            page.Controls.Add(syncCard); syncCard.Tag = KQ; syncCard.SendToBack();
            CardPanel phoneCard = new CardPanel();
            phoneCard.Title = "手机端填写";
            phoneCard.Bounds = new Rectangle(576, 84, 396, 300);   // 右栏 576~972
            page.Controls.Add(phoneCard); phoneCard.Tag = KQ; phoneCard.SendToBack();
            CardPanel simCard = new CardPanel();
            simCard.Title = "模拟器连接";
            simCard.Bounds = new Rectangle(14, 396, 958, 300);    // 下栏满宽
            page.Controls.Add(simCard); simCard.Tag = KQ; simCard.SendToBack();
            // 其余未接管的原生控件隐藏
            foreach (Control c in page.Controls)
            {
                // Any tag skips a control, not only KQ, so controls tagged elsewhere in the
                // program are left visible as well.
                if (c.Tag != null || nativeTargets.Contains(c)) continue;    // 已处理的控件不碰
                string t = c.GetType().Name;
                // Skins and cards are recognised by type name.
                if (t.StartsWith("Skin") || t == "CardPanel") continue;       // 自绘控件不碰
                // Whatever is left of these types (not placed, not skinned, not tagged) is hidden
                // outright.
                if (c is Label || c is Button || c is CheckBox || c is ComboBox || c is TextBox || c is Panel || c is CheckedListBox)
                    c.Visible = false;
            }
            try
            {
                // Writes each page control's type, text, bounds and visibility to p3dump.txt in a
                // kq5 folder under the temp directory; any failure, such as the folder not
                // existing, is swallowed.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (Control c in page.Controls) sb.AppendLine(c.GetType().Name + " | " + c.Text + " | " + c.Bounds + " | vis=" + c.Visible);
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "kq5", "p3dump.txt"), sb.ToString());
            }
            catch { }
            // Headings are created after the hide loop and carry KQ, so they survive it either
            // way.
            MakeLabel(page, "连接设置", 16f, FontStyle.Bold, C.Text, 26, 8);
            MakeLabel(page, "手机同步 · 电脑地址 · 模拟器", 8.5f, FontStyle.Regular, C.Dim, 28, 48);
        }

        // ---------- 第4张：备忘录 ----------
        private static void BuildNote(TabPage page, List<Slot> l)
        {
            // 备忘录文本框铺满一个固定坐标
            page.BackColor = C.Bg;
            // Every TextBox on the page receives the same slot, and memoBox ends up as the last
            // one found.
            foreach (Control c in page.Controls) if (c is TextBox)
            {
                c.Dock = DockStyle.None;
                // Dock is cleared first so the fixed rectangle takes effect.
                l.Add(Place(c, new Rectangle(30, 128, 934, 552)));
                c.BackColor = C.Card; c.ForeColor = C.Text;
                ((TextBox)c).BorderStyle = BorderStyle.None;
                ((TextBox)c).Multiline = true; c.Font = C.F(10.5f, FontStyle.Regular);
                memoBox = (TextBox)c;
            }
            // 备忘录卡片 = “今日工作记录” + 文本域
            CardPanel memoCard = new CardPanel(); memoCard.Title = "今日工作记录";
            // The card surrounds the memo area from y 84 to 700.
            memoCard.Bounds = new Rectangle(14, 84, 968, 616);
            page.Controls.Add(memoCard); memoCard.SendToBack();
            try
            {
                // Writes the notes page's control list, including tags, to p4dump.txt under the
                // same temp folder; any failure is swallowed.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (Control c in page.Controls) sb.AppendLine(c.GetType().Name + "|" + c.Text + "|" + c.Bounds + "|vis=" + c.Visible + "|tag=" + c.Tag);
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "kq5", "p4dump.txt"), sb.ToString());
            }
            catch { }
            // 其余未接管的原生控件隐藏
            try
            {
                // The memo box is tagged KQ by Place and the card is recognised by type name, so both
                // survive this loop.
                foreach (Control c in page.Controls)
                {
                    // Controls tagged by Place or MakeLabel are skipped.
                    if (c.Tag != null) continue;   // 已处理的控件不碰
                    string t = c.GetType().Name;
                    // Types named TitleBar are spared on this page in addition to skins and cards.
                    if (t.StartsWith("Skin") || t == "CardPanel" || t == "TitleBar") continue;
                    if (c is Label || c is Button || c is CheckBox || c is ComboBox || c is TextBox ||
                        c is Panel || c is ListView || c is DataGridView || c is DateTimePicker || c is TrackBar)
                        c.Visible = false;
                }
            }
            catch { }
            MakeLabel(page, "备忘录", 16f, FontStyle.Bold, C.Text, 26, 8);
            MakeLabel(page, "随手记 · 自动保存", 8.5f, FontStyle.Regular, C.Dim, 28, 48);
            // The placeholder is created after the hide loop, because it has no tag and the loop
            // would otherwise hide it.
            if (memoBox != null)
            {
                // 备忘录：内容域安静承载文字；空态提示由独立 Label 覆盖，点击后退场
                memoBox.BackColor = C.Card; memoBox.ForeColor = C.Text2;
                // ScrollBars are set to vertical before SkinMemoScroll wraps the box; Enforce
                // keeps that scroll bar laid out.
                memoBox.ScrollBars = ScrollBars.Vertical;
                memoScroll = new SkinMemoScroll(memoBox);
                // The placeholder has no slot; it stays at its fixed position just inside the
                // memo's top-left corner.
                Label em = new Label(); em.Text = "在这里记录今天的场次、名单调整、要盯的人……内容会自动保存。";
                em.AutoSize = false; em.Bounds = new Rectangle(36, 138, 900, 26);
                em.Font = C.F(10f, FontStyle.Regular); em.ForeColor = C.Mute; em.BackColor = C.Card;
                // Brought to front above the memo box; it is kept in memoPlaceholder so Enforce can toggle
                // it.
                page.Controls.Add(em); em.BringToFront(); memoPlaceholder = em;
                // The initial visibility ignores focus; from the next Enforce call on, focus is
                // taken into account too.
                em.Visible = memoBox.Text.Length == 0;
                // Clicking the placeholder focuses the memo, after which Enforce hides the
                // placeholder.
                em.Click += delegate { if (memoBox != null) memoBox.Focus(); };
            }
        }

        // ---------- 直播榜样式 ----------
        private static void StyleList(ListView lv)
        {
            // With OwnerDraw on, the three handlers below paint headers, rows and cells.
            lv.OwnerDraw = true;
            lv.BorderStyle = BorderStyle.None;
            lv.BackColor = C.Card;
            lv.ForeColor = C.Text;
            // This font is applied to the list itself; the cell text is drawn by the DrawSubItem
            // handler with its own 9 pt font.
            lv.Font = C.F(9f, FontStyle.Regular);
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // An ImageList with 1×32 images sets every row to 32 px tall, as ListView row height
            // follows the small image height.
            try { ImageList il = new ImageList(); il.ImageSize = new Size(1, 32); lv.SmallImageList = il; } catch { }

            // Headers get a C.Side band, a 1 px C.LineSoft line at the bottom and muted text inset
            // 14 px from the left edge.
            lv.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush b = new SolidBrush(C.Side)) g.FillRectangle(b, e.Bounds);
                using (Pen p = new Pen(C.LineSoft)) g.DrawLine(p, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
                Rectangle tr = new Rectangle(e.Bounds.X + 14, e.Bounds.Y, e.Bounds.Width - 18, e.Bounds.Height);
                U.Text(g, e.Header.Text, C.F(8.5f, FontStyle.Regular), C.Mute, tr, U.SF(StringAlignment.Near, StringAlignment.Center));
            };

            lv.DrawItem += delegate(object s, DrawListViewItemEventArgs e)
            {
                // Rows alternate between C.RowA and C.RowB by index, so even rows such as 0 and 2
                // use RowA.
                Color bg = (e.ItemIndex % 2 == 0) ? C.RowA : C.RowB;
                if (e.Item.Selected) bg = C.Sel;
                using (SolidBrush b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, e.Bounds);
                // A selected row also gets a 2 px C.Gold bar along its left edge.
                if (e.Item.Selected) { using (SolidBrush b = new SolidBrush(C.Gold)) e.Graphics.FillRectangle(b, new Rectangle(e.Bounds.X, e.Bounds.Y, 2, e.Bounds.Height)); }
            };

            // Cell text is drawn inset 14 px, and 20 px narrower than the cell.
            lv.DrawSubItem += delegate(object s, DrawListViewSubItemEventArgs e)
            {
                Color fg = C.Text2;
                // Column 4 is drawn in gold and column 0 dimmed; every other column uses C.Text2.
                if (e.ColumnIndex == 4) fg = C.Gold;
                if (e.ColumnIndex == 0) fg = C.Dim;
                Rectangle r = new Rectangle(e.Bounds.X + 14, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
                U.Text(e.Graphics, e.SubItem.Text, C.F(9f, FontStyle.Regular), fg, r, U.SF(StringAlignment.Near, StringAlignment.Center));
            };
        }

        /// <summary>
        /// Gives the grid a flat dark style with fixed 44 px rows, bold 11 pt headers and custom
        /// scroll bars.
        /// </summary>
        private static void StyleGrid(DataGridView g)
        {
            // 表头与行高 44px
            g.BorderStyle = BorderStyle.None;
            // Rows come from the styles below; this colour shows only where there are no rows.
            g.BackgroundColor = C.Card;
            g.GridColor = C.LineSoft;
            // Turning off visual styles lets the header colours below take effect.
            g.EnableHeadersVisualStyles = false;
            // With row headers hidden, the first data column starts at the grid's left edge.
            g.RowHeadersVisible = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.Font = C.F(12f, FontStyle.Regular);
            // Header height is fixed at 44 and resizing is disabled, so UpdateEmptyStates can rely
            // on ColumnHeadersHeight.
            g.ColumnHeadersHeight = 44;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            g.RowTemplate.Height = 44;
            // Wherever the grid asks for row heights through this event, both the height and the
            // minimum are 44.
            g.RowHeightInfoNeeded += delegate(object sender, DataGridViewRowHeightInfoNeededEventArgs e) { e.MinimumHeight = 44; e.Height = 44; };
            // Rows already in the grid are set to 44 here, and rows added later are handled by the
            // RowsAdded handler.
            foreach (DataGridViewRow r in g.Rows) r.Height = 44;
            // The loop is also bounded by Rows.Count, so a reported range that runs past the end
            // stops there.
            g.RowsAdded += delegate(object sender, DataGridViewRowsAddedEventArgs e)
            {
                for (int i = e.RowIndex; i < e.RowIndex + e.RowCount && i < g.Rows.Count; i++) g.Rows[i].Height = 44;
            };
            // Each data cell's font is forced to 12 pt on formatting, overriding any per-column
            // font; header cells (RowIndex −1) are not affected.
            g.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e) { if (e.RowIndex >= 0) e.CellStyle.Font = C.F(12f, FontStyle.Regular); };
            // 单元格之间用原生横线边框
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Header borders are removed, leaving the SingleHorizontal cell lines as the only
            // separators.
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            g.ColumnHeadersDefaultCellStyle.BackColor = C.Side;
            g.ColumnHeadersDefaultCellStyle.ForeColor = C.Text2;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = C.Side;
            // 表头字体标准化
            g.ColumnHeadersDefaultCellStyle.Font = C.F(11f, FontStyle.Bold);
            // Columns that already exist get their own header font, so it wins over any earlier
            // per-column font; columns added later fall back to the default header style.
            foreach (DataGridViewColumn col in g.Columns) col.HeaderCell.Style.Font = C.F(11f, FontStyle.Bold);
            // The 12 px left padding matches the 12 px padding of the data cells, so headers line
            // up with their values.
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(12, 0, 0, 0);
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.DefaultCellStyle.BackColor = C.RowA;
            g.DefaultCellStyle.ForeColor = C.Text;
            g.DefaultCellStyle.SelectionBackColor = C.Sel;
            g.DefaultCellStyle.SelectionForeColor = C.Text;
            g.DefaultCellStyle.Font = C.F(12f, FontStyle.Regular);
            g.DefaultCellStyle.Padding = new Padding(12, 0, 0, 0);
            g.AlternatingRowsDefaultCellStyle.BackColor = C.RowB;
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = C.Sel;
            g.AlternatingRowsDefaultCellStyle.SelectionForeColor = C.Text;
            // 横向/纵向滚动：开启原生滚动条，并挂上自绘滚动条
            g.ScrollBars = ScrollBars.Both;
            // Both native scroll bars stay enabled; one SkinGridScroll is created for each axis,
            // and Enforce calls SyncLayout on both.
            dataScroll = new SkinGridScroll(g, true);
            dataHScroll = new SkinGridScroll(g, false);
        }

        /// <summary>
        /// Attached to every page's Paint event by ApplyAll; it draws nothing.
        /// </summary>
        public static void PagePaint(object sender, PaintEventArgs e)
        {
            // 底+边交给 CardPanel（本类 Card 方法已无调用者）
        }

        /// <summary>
        /// Paints a card through U.Fill and U.Stroke with the value 16, then, for a non-empty
        /// title, a 3×12 C.Gold block at offset (20,22) and the title in bold 9 pt at (31,19).
        /// </summary>
        private static void Card(Graphics g, Rectangle r, string title)
        {
            U.Fill(g, r, 16, C.Card);
            U.Stroke(g, r, 16, C.LineSoft);
            // A null or empty title leaves a plain card with no marker.
            if (title != null && title.Length > 0)
            {
                U.Fill(g, new Rectangle(r.X + 20, r.Y + 22, 3, 12), 1, C.Gold);
                U.Text(g, title, C.F(9f, FontStyle.Bold), C.Dim, new Point(r.X + 31, r.Y + 19));
            }
        }
        public static void Noop() { }

        /// <summary>
        /// Draws one combo item the same way as the handler attached in DarkCombo.
        /// </summary>
        private static void DrawDarkComboItem(object s, DrawItemEventArgs e)
        {
            ComboBox c = (ComboBox)s;
            // Selected items get background C.Sel with C.GoldSoft text; other items get C.Side
            // with C.Text.
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush b = new SolidBrush(sel ? C.Sel : C.Side))
                e.Graphics.FillRectangle(b, e.Bounds);
            // An index outside the item list, such as −1, falls back to the combo's Text; the text
            // is drawn 6 px in and 3 px down from the item's corner.
            string txt = (e.Index >= 0 && e.Index < c.Items.Count) ? c.Items[e.Index].ToString() : c.Text;
            using (SolidBrush b2 = new SolidBrush(sel ? C.GoldSoft : C.Text))
                e.Graphics.DrawString(txt, c.Font, b2, e.Bounds.X + 6, e.Bounds.Y + 3);
        }
    }
}
