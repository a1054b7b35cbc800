// Runs the example's start on its own UI thread: the host stand-in, Theme.Apply, Fast.Layout.Run
// on Resize and Application.Run. Tests reach the form through Ui, which invokes on that thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class UiHost : IDisposable
{
    public HostForm Form;
    /// <summary>
    /// The log's length when the fixture starts, so tests read only the entries written after it.
    /// </summary>
    public readonly long LogStart;
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "kq4", "skin.log");
    readonly Thread thread;

    public UiHost()
    {
        // Set before the form is created, which is when the host is expected to read it.
        Environment.SetEnvironmentVariable("SKIN_HOST_PORT", "0");
        LogStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        ManualResetEvent shown = new ManualResetEvent(false);
        // The form is created, skinned and run on this thread, so every later access has to go
        // through Invoke.
        thread = new Thread(() =>
        {
            Form = new HostForm();
            // What a user types into the ADB 路径 box: the stand-in adb beside the tests.
            ((TextBox)Get(Form, "_txtAdb")).Text = Path.Combine(Path.GetDirectoryName(typeof(UiHost).Assembly.Location), "adb");
            Skin.Theme.Apply(Form);
            Form.Resize += Fast.Layout.Run;
            Form.Shown += delegate { shown.Set(); };
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        // As a background thread it cannot keep the test process alive if Close fails.
        thread.IsBackground = true;
        thread.Start();
        // The constructor blocks until Shown fires; Form is only set on the UI thread, so it is
        // not touched before that.
        if (!shown.WaitOne(30000)) throw new TimeoutException("form not shown");
    }

    /// <summary>
    /// Invoke runs the delegate on the form's thread, blocks until it finishes, and returns its
    /// result boxed.
    /// </summary>
    public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Ui(Action a) { Form.Invoke(a); }

    /// <summary>
    /// Polls every 100 ms, checking the condition on the UI thread, and throws once the limit in
    /// seconds has passed.
    /// </summary>
    public void WaitFor(Func<bool> condition, int seconds = 15)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!Ui(condition))
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Errors are swallowed because the form or its thread may already be gone.
        try { Ui(() => Form.Close()); } catch { }
        thread.Join(5000);
    }

    public static object Get(object o, string field)
    {
        // Walks up the base types because GetField on a derived type does not return private
        // fields declared in its bases.
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(f.IsStatic ? null : o);
        }
        throw new MissingFieldException(o.GetType().Name, field);
    }

    // Calls a protected event method such as OnMouseDown, the way the control's own input does.
    public static object Call(object o, string method, params object[] args)
    {
        // Matches by name and parameter count only, taking the first match found from the most
        // derived type upward.
        for (Type t = o.GetType(); t != null; t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == method && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
        throw new MissingMethodException(o.GetType().Name, method);
    }

    /// <summary>
    /// Depth-first, with each control listed before its children; the root itself is never
    /// included.
    /// </summary>
    public static List<T> All<T>(Control root) where T : Control
    {
        List<T> l = new List<T>();
        foreach (Control c in root.Controls)
        {
            if (c is T) l.Add((T)c);
            l.AddRange(All<T>(c));
        }
        return l;
    }

    /// <summary>
    /// Always the left button; a wheel notch is a delta of ±120.
    /// </summary>
    public static MouseEventArgs Mouse(int x, int y, int clicks = 1, int delta = 0) { return new MouseEventArgs(MouseButtons.Left, clicks, x, y, delta); }
}

[CollectionDefinition("ui")]
public class UiCollection : ICollectionFixture<UiHost> { }
