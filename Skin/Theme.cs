/*
 * Restyles a host form in place: Apply makes it borderless, sizes and centers it in the work area,
 * hides top-docked panels and the tab headers, and adds a title bar, a side navigation panel and
 * two background-colored mask panels. All state sits in static fields shared by Apply, the layout
 * routines and a 250 ms timer. Each tick reruns layout, syncs nav selection and connection status,
 * restores z-order, and reapplies page styles. The first tick also dumps control geometry to the
 * log and themes scrollbars dark. Failures are caught and logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Skin {
    public static class Theme {
        // A failed restyle used to die silently. Log to a
        // file we can read: %TEMP%\kq4\skin.log
        static string logPath = Path.Combine(Path.GetTempPath(),
                                             "kq4", "skin.log");
        static NavPanel nav;
        static TabControl tabs;
        static TitleBar titleBar;
        static Form form;
        static Timer timer;
        static bool darkApplied;
        static bool logHooked;
        static ChromeResize chrome;
        static ConnectionMonitor connectionMonitor;
        /// <summary>
        /// Creates the log folder on every call and appends one timestamped line; any I/O error is
        /// swallowed so logging can never throw into its caller.
        /// </summary>
        static void Log(string s) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath,
                    DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n");
            } catch { }
        }

        // ---------------------------------------------------------
        public static void Apply(Form f) {
            try {
            form = f;
            // A repeated Apply disposes the previous monitor before creating a new one.
            connectionMonitor?.Dispose();
            connectionMonitor = new ConnectionMonitor();
            // Monitor scaling must not second-guess explicit client sizes.
            try {
                // Both DPI calls share one try, so a failure is logged once and restyling carries
                // on; the thread call's return value goes to the log.
                Native.SetProcessDpiAwarenessContext(new IntPtr(-4));
                Log("dpiCtx=" + Native.SetThreadDpiAwarenessContext(
                                    new IntPtr(-4)));
            }
            catch (Exception e) { Log("dpiErr " + e.Message); }
            // Unhandled UI-thread and app-domain exceptions are routed to the same log, hooked
            // on the first Apply only.
            if (!logHooked) {
            logHooked = true;
            Application.ThreadException += delegate(object s,
                System.Threading.ThreadExceptionEventArgs ee) {
                Log("UI:" + ee.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException +=
                delegate(object s, UnhandledExceptionEventArgs ee) {
                    Log("APP:" + ee.ExceptionObject);
                };
            }

            // Layout stays suspended through border, size and child changes, and is resumed only
            // after LayoutShell and Reorder have run.
            f.SuspendLayout();
            // No autoscaling, so the fixed pixel rectangles in BuildBody and LayoutShell are not
            // rescaled.
            f.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            f.FormBorderStyle = FormBorderStyle.None;
            // These are required by the resizable custom-chrome contract.
            // Do not let another design pass quietly disable them.
            f.MinimizeBox = true;
            f.MaximizeBox = true;
            f.MinimumSize = new Size(1024, 700);
            f.BackColor = C.Bg;
            // At most 1360x860, and never larger than the work area
            // minus a 48px margin.
            f.ClientSize = new Size(Math.Min(1360,
                Screen.FromControl(f).WorkingArea.Width - 48),
                Math.Min(860, Screen.FromControl(f).WorkingArea.Height - 48));
            // Custom chrome has no OS frame whose placement capacity quietly
            // caps a large client. Use the actual client dimensions and work
            // area to center the borderless window explicitly - no WM_GETMINMAXINFO
            // override, no guessed border width.
            Rectangle wa = Screen.FromControl(f).WorkingArea;
            // Location uses the work area read before this call; with no border, Width equals
            // client width. For a 1920x1040 work area at 0,0 and a 1360x860 client, the form lands
            // at (280, 90).
            Native.SetWorkArea(f);
            f.Location = new Point(wa.X + (wa.Width - f.Width) / 2,
                                   wa.Y + (wa.Height - f.Height) / 2);

            // Hide (not remove) the engine's internal strips - Undo and
            // Paste events reference them by field.
            foreach (Control c in f.Controls)
                if ((c is Panel) &&
                    c.Dock == DockStyle.Top) c.Visible = false;

            // The nav and masks are built first, then the title bar, and the resize chrome is
            // attached last, once every child exists.
            BuildBody(f);
            titleBar = new TitleBar(f);
            f.Controls.Add(titleBar);
            // Install only after every child exists. The custom chrome
            // uses the native frame-resize affordance.
            chrome = new ChromeResize(f);
            f.Resize += delegate { LayoutShell(); };
            // Teardown on close stops the timer and page styles, disposes the monitor and releases
            // the chrome window handle.
            f.FormClosed += delegate {
                if (timer != null) { timer.Stop(); timer.Dispose(); }
                PageStyles.Stop();
                if (connectionMonitor != null) connectionMonitor.Dispose();
                if (chrome != null) chrome.ReleaseHandle();
            };
            LayoutShell();
            Reorder();
            f.ResumeLayout(true);

            // A repeated Apply stops and disposes the previous timer before starting a new one.
            if (timer != null) { timer.Stop(); timer.Dispose(); }
            timer = new Timer();
            timer.Interval = 250;
            timer.Tick += OnTick;
            timer.Start();
            Log("scale=" + f.AutoScaleMode +
                " asd=" + f.AutoScaleDimensions +
                " cur=" + f.CurrentAutoScaleDimensions +
                " dpi=" + f.CreateGraphics().DpiX +
                " client=" + f.ClientSize +
                " nav=" + nav?.Bounds + " tabs=" + tabs?.Bounds);
            // Styling and the button audit can move or reorder controls, so layout and z-order are
            // applied a second time afterwards.
            PageStyles.ApplyAll(tabs);
            ButtonAudit.Write(f);
            LayoutShell();
            Reorder();
            }
            catch (Exception e) { Log("Apply:" + e); }
        }

        // ---------------------------------------------------------
        static List<Panel> masks = new List<Panel>();

        /// <summary>
        /// Takes the first TabControl directly on the form; if there is none, no nav or masks are
        /// built and the later null checks skip them.
        /// </summary>
        static void BuildBody(Form f) {
            // Hide only the tab header, keep the tab routines alive, and
            // clip the tab control to the content body.
            foreach (Control c in f.Controls)
                if (c is TabControl) { tabs = (TabControl)c; break; }
            if (tabs == null) return;

            tabs.Anchor = AnchorStyles.None;
            tabs.Appearance = TabAppearance.FlatButtons;
            tabs.SizeMode = TabSizeMode.Fixed;
            // Fixed 1x1 flat-button items shrink the headers to almost nothing, while the pages
            // and their selection logic keep working; the nav drives selection.
            tabs.ItemSize = new Size(1, 1);
            // Placeholder bounds; LayoutShell replaces them from the client size.
            tabs.Bounds = new Rectangle(197, 47, 1006, 736);
            tabs.BackColor = C.Bg;

            nav = new NavPanel();
            nav.Tabs = tabs;
            nav.Bounds = new Rectangle(0, 54, 204, 726);
            f.Controls.Add(nav);
            nav.BringToFront();

            // Two thin fills past the tab control. The thin control surface and its selected page share Bg.
            masks.Clear();
            masks.Add(Mask(f, new Rectangle(1198, 47, 10, 740)));
            masks.Add(Mask(f, new Rectangle(190, 776, 1010, 10)));
            foreach (Panel p in masks) f.Controls.Add(p);
            Reorder();
        }

        // ---------------------------------------------------------
        // Layout. The FORM is the parent of the
        // Nav panel, TitleBar and TabControl.
        static void LayoutShell() {
            if (form == null || form.IsDisposed) return;
            int W = form.ClientSize.Width, H = form.ClientSize.Height;
            if (titleBar != null) titleBar.Bounds = new Rectangle(0, 0, W, 52);
            if (nav != null) nav.Bounds =
                new Rectangle(0, 52, 204, Math.Max(1, H - 52));
            if (tabs != null) {
                Rectangle r = new Rectangle(197, 47,
                    Math.Max(1, W - 194), Math.Max(1, H - 44));
                // Reassigning the Rectangle-typed Bounds property on
                // every layout tick invalidates an intermediate size and position
                // (visible as an empty button frame while dragging). Only
                // move it when the bounds truly changed.
                if (tabs.Bounds != r) tabs.Bounds = r;
            }
            // Thin masks cover the right and bottom edges of the tab control.
            if (masks.Count > 0) masks[0].Bounds =
                new Rectangle(W - 2, 47, 8, Math.Max(1, H - 43));
            if (masks.Count > 1) masks[1].Bounds =
                new Rectangle(197, H - 3,
                              Math.Max(1, W - 197), 8);
        }

        /// <summary>
        /// SendToBack puts the tab control at the last index of the form's Controls; nav, masks and
        /// title bar are then raised in that order, so the title bar ends up on top.
        /// </summary>
        static void Reorder() {
            if (tabs != null) tabs.SendToBack();
            if (nav != null)  nav.BringToFront();
            foreach (Panel p in masks) p.BringToFront();
            if (titleBar != null)  titleBar.BringToFront();
        }

        static Panel Mask(Form f, Rectangle r) {
            // Disabled so the fill cannot take focus or input.
            return new Panel { BackColor = C.Bg, Bounds = r,
                               Enabled = false };
        }

        // ---------------------------------------------------------
        static void DumpTree(Control root, string pad) {
            // Recursive dump: each control's type, text flattened to one line and cut to 24
            // characters, bounds, visibility and tag, with children indented two more spaces.
            foreach (Control c in root.Controls) {
                string tx = c.Text == null ? "" : c.Text.Replace("\r"," ")
                                                        .Replace("\n"," ");
                if (tx.Length > 24) tx = tx.Substring(0, 24);
                Log(pad + c.GetType().Name + " [" + tx + "] " +
                    c.Bounds + " vis=" + c.Visible + " tag=" + c.Tag);
                if (c.Controls.Count > 0) DumpTree(c, pad + "  ");
            }
        }
        static void DumpGeo() {
            // A null form or tab control ends up in this catch and is logged.
            try {
                Log("FORM client=" + form.ClientSize +
                    " loc=" + form.Location + " size=" + form.Size);
                Log("TABS " + tabs.Bounds + " pages=" + tabs.TabPages.Count);
                for (int i = 0; i < tabs.TabPages.Count; i++) {
                    TabPage p = tabs.TabPages[i];
                    Log("PAGE" + i + " " + p.Bounds);
                    DumpTree(p, "  ");
                }
            } catch (Exception e) { Log("geo:" + e.Message); }
        }

        static bool dumped;
        static void OnTick(object sender, EventArgs e) {
            try {
                if (form == null || form.IsDisposed) return;
                // The flags make the geometry dump and the dark-scroll pass run once, on the first
                // tick, when handles exist.
                if (!dumped) { dumped = true; DumpGeo(); }
                if (!darkApplied) {
                    darkApplied = true;
                    ApplyDarkScroll(form);
                }
                LayoutShell();
                // Nav updates only run while the nav is visible.
                if (nav != null && tabs != null && nav.Visible) {
                    nav.SyncSelection();
                    if (connectionMonitor != null)
                        nav.SetConnection(connectionMonitor.Read(form));
                }
                // The tab control must sit at the last index (the back); if anything has moved it,
                // the whole stack is rebuilt.
                if (tabs != null &&
                    form.Controls.GetChildIndex(tabs) !=
                        form.Controls.Count - 1)
                    Reorder();
                // Reapply the page styles every tick.
                PageStyles.Enforce(tabs);
            } catch (Exception err) { Log("Tick:" + err); }
        }

        // Headers are hidden entirely, Nav owns selection.
        public static void DrawTab(object sender, DrawItemEventArgs e) {
        }
        // The DarkMode_Explorer retheme paints the scrollbars of these
        // common controls dark. Runs once, after the handles exist.
        public static void ApplyDarkScroll(Control root) {
            try {
                // Themes only controls whose handle already exists and only the four listed types;
                // others are left untouched.
                if (root.IsHandleCreated &&
                    (root is System.Windows.Forms.ListView ||
                     root is DataGridView || root is TextBox ||
                     root is TabControl))
                    Native.SetWindowTheme(root.Handle,
                                          "DarkMode_Explorer", null);
            } catch { }
            // Recursion into children still runs when the parent's theme call failed.
            foreach (Control c in root.Controls) ApplyDarkScroll(c);
        }
    }

    class Slot { public Control Ctl; public Rectangle Rect; public bool Hide; }
}
