/*
 * Builds a status snapshot of the link between a form, its sync listener and an emulator, reading
 * the form's private fields by reflection each time Read is called. ADB is queried on the thread
 * pool at most once every five seconds. After that, each probe checks the local HTTP push
 * endpoint. After two consecutive failures on one listener, it tries once to move the listener to
 * a spare port and re-map emulators with adb reverse. Pull activity is learned by attaching a
 * compiled delegate to the pull object's entries callback. State shared between the UI thread,
 * pool probes and that callback is guarded by one lock. ButtonAudit separately writes a file
 * listing which buttons have Click handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace Skin
{
    internal sealed class ConnectionMonitor : IDisposable
    {
        /// <summary>
        /// Guards every field below that both Read, on the caller's thread, and Probe or
        /// RecordPull, on other threads, read or write.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// busy stays true from queuing a probe until it stores its result, so Read never queues a
        /// second one; disposed stops later writes.
        /// </summary>
        private bool busy, disposed;
        /// <summary>
        /// Earliest time Read may queue another probe; MinValue lets the first Read probe at once.
        /// </summary>
        private DateTime next = DateTime.MinValue;
        /// <summary>
        /// Completion time of the last probe; MinValue means none has finished, so nothing is
        /// treated as stale yet.
        /// </summary>
        private DateTime checkedAt = DateTime.MinValue;
        /// <summary>
        /// Consecutive failed endpoint checks for checkedListener; reset to zero by any success or
        /// by a change of listener instance.
        /// </summary>
        private int failedPushChecks;
        /// <summary>
        /// Last port for which the form's title refresh was done; starts at 0, so the first known
        /// port triggers a refresh.
        /// </summary>
        private int displayedPort;
        /// <summary>
        /// Limits automatic recovery to one attempt per listener instance.
        /// </summary>
        private bool recoveryTried;
        private object checkedListener;
        private string pushDetail = "";
        private string adbText = "检测中", adbDetail = "";
        private Color adbColor = C.Dim;
        private DateTime pulledAt = DateTime.MinValue;
        private string pullDetail = "尚未收到拉取结果";
        /// <summary>
        /// Object, field and delegate currently hooked, kept so hooking is not repeated and can be
        /// undone.
        /// </summary>
        private object observedPull;
        private FieldInfo observedField;
        private Delegate observer;

        internal DateTime LastPull { get { lock (gate) return pulledAt; } }

        /// <summary>
        /// Runs on whichever thread raises the pull callback. A 12-entry list from the emulator
        /// gives a detail ending in "拉取 12 条"; a non-collection argument shows "?" instead of a
        /// count.
        /// </summary>
        private void RecordPull(object entries, bool emulator)
        {
            var c = entries as System.Collections.ICollection;
            lock (gate)
            {
                if (disposed) return;
                pulledAt = DateTime.Now;
                pullDetail = (emulator ? "模拟器" : "设备") + "拉取 " + (c == null ? "?" : c.Count.ToString()) + " 条";
            }
        }

        internal void ObservePull(object pull)
        {
            // Called on every Read, so a pull object that is replaced or has its callback reset
            // gets hooked again.
            if (disposed || pull == null) return;
            // Any reflection or compile failure is swallowed, leaving pull tracking off instead of
            // breaking Read.
            try
            {
                const BindingFlags F =
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic;
                // OnEntriesSource is preferred; OnEntries is used only when that field is missing
                // or holds null.
                var field = pull.GetType().GetField("OnEntriesSource", F);
                var source = field == null ? null : field.GetValue(pull) as Delegate;
                if (source == null)
                {
                    field = pull.GetType().GetField("OnEntries", F);
                    source = field == null ? null : field.GetValue(pull) as Delegate;
                }
                if (source == null) return;
                // If the same object and field are hooked and our delegate is still in the
                // invocation list, nothing is added; this keeps repeated Reads from stacking
                // recorders.
                if (ReferenceEquals(observedPull, pull) && observedField == field && observer != null)
                    foreach (var d in source.GetInvocationList())
                        if (d.Equals(observer)) return;
                // Removes any earlier hook first, so at most one recorder is attached at a time.
                UnobservePull();
                // Only callbacks shaped (entries) or (entries, bool) are supported; the bool
                // becomes the emulator flag, otherwise false is passed.
                var parameters = field.FieldType.GetMethod("Invoke").GetParameters();
                if (parameters.Length < 1 || parameters.Length > 2 ||
                    (parameters.Length == 2 && parameters[1].ParameterType != typeof(bool))) return;
                var arguments = new ParameterExpression[parameters.Length];
                for (var i = 0; i < arguments.Length; i++) arguments[i] = Expression.Parameter(parameters[i].ParameterType, "arg" + i);
                var emulator = arguments.Length == 2 ? (Expression)arguments[1] : Expression.Constant(false);
                var recorder = typeof(ConnectionMonitor).GetMethod("RecordPull", BindingFlags.Instance | BindingFlags.NonPublic);
                // The first argument is converted to object to match RecordPull's parameter type.
                var call = Expression.Call(Expression.Constant(this), recorder, Expression.Convert(arguments[0], typeof(object)), emulator);
                var lambda = Expression.Lambda(field.FieldType, call, arguments).Compile();
                // Combine keeps existing subscribers; the recorder runs after them.
                field.SetValue(pull, Delegate.Combine(source, lambda));
                observedPull = pull;
                observedField = field;
                observer = lambda;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Removes our delegate from the field's current value, so subscribers added since hooking
        /// are kept; tracking is cleared even if removal fails.
        /// </summary>
        private void UnobservePull()
        {
            if (observedPull != null && observedField != null && observer != null)
            {
                try
                {
                    var v = observedField.GetValue(observedPull) as Delegate;
                    observedField.SetValue(observedPull, Delegate.Remove(v, observer));
                }
                catch { }
            }
            observedPull = null; observedField = null; observer = null;
        }

        /// <summary>
        /// A pull counts as active only while the pull object reports Running and the pull is 0–30
        /// s old. Pulled 10 s ago gives the active text; 45 s ago falls through to the push-based
        /// description.
        /// </summary>
        internal static string DescribeWithPull(bool known, bool listening, bool pullRunning, DateTime pushed, DateTime pulled, DateTime now)
        {
            if (pullRunning && pulled != DateTime.MinValue && (now - pulled).TotalSeconds >= 0 && (now - pulled).TotalSeconds <= 30)
                return "软件 · 同步活跃";
            return DescribeSoftware(known, listening, pushed, now);
        }

        /// <summary>
        /// Walks base types because GetField does not return private fields declared on a base
        /// class. Null owner or missing field gives null, so chained lookups stay null.
        /// </summary>
        private static object Field(object owner, string name)
        {
            if (owner == null) return null;
            for (var t = owner.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(owner);
            }
            return null;
        }

        /// <summary>
        /// Checked in order: unknown, not listening, push within 30 s, else listening and waiting.
        /// A negative age, from a clock set back, does not count as recent.
        /// </summary>
        internal static string DescribeSoftware(bool known, bool listening, DateTime last, DateTime now)
        {
            if (!known) return "软件 · 状态不可用";
            if (!listening) return "软件 · 未监听";
            if (last != DateTime.MinValue && (now - last).TotalSeconds >= 0 && (now - last).TotalSeconds <= 30)
                return "软件 · 同步活跃";
            return "软件 · 监听中 / 待同步";
        }

        internal static string DescribeAdb(string output)
        {
            var offline = false;
            var unauthorized = false;
            foreach (var raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2 || p[0] == "List" || p[0].StartsWith("*")) continue;
                // Physical hardware must never satisfy the emulator status.
                if (!p[0].StartsWith("emulator-") && !p[0].StartsWith("127.0.0.1:") && !p[0].StartsWith("localhost:")) continue;
                if (p[1] == "device") return "已连接";
                if (p[1] == "unauthorized") unauthorized = true;
                if (p[1] == "offline") offline = true;
            }
            return unauthorized ? "待授权" : offline ? "设备离线" : "未发现设备";
        }

        /// <summary>
        /// Does only reflection and locking, never waits on ADB; the emulator text is whatever the
        /// last finished probe stored.
        /// </summary>
        public ConnectionSnapshot Read(Form form)
        {
            var s = new ConnectionSnapshot();
            var now = DateTime.Now;

            var sync = Field(form, "_sync");
            var known = sync != null;
            var listening = false;
            try
            {
                var tcp = Field(sync, "_tcp") as TcpListener;
                // Listening needs a bound socket and Running true; an exception, for instance from
                // a disposed socket, leaves it false.
                listening = tcp != null && tcp.Server.IsBound && Equals(Field(sync, "Running"), true);
            }
            catch { }
            var port = Field(sync, "Port");
            // A changed Port, for example after RecoverListener, makes the form refresh its title.
            // displayedPort is updated only when no exception occurs, so a failed invoke is
            // retried on the next Read. A missing method still counts as done.
            if (port is int && displayedPort != (int)port)
            {
                try
                {
                    var refresh = form.GetType().GetMethod("RefreshSyncTitle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (refresh != null) refresh.Invoke(form, null);
                    displayedPort = (int)port;
                }
                catch (Exception)
                {
                }
            }

            var lastPeer = Field(form, "_lastPeerAt");
            var peer = lastPeer is DateTime ? (DateTime)lastPeer : DateTime.MinValue;
            var pull = Field(form, "_pull");
            ObservePull(pull);
            DateTime pulled; string pd;
            // Copies time and detail together so they describe the same pull.
            lock (gate) { pulled = pulledAt; pd = pullDetail; }
            s.Software = DescribeWithPull(known, listening, Equals(Field(pull, "Running"), true), peer, pulled, now);
            // Colour follows the chosen text: active, then unknown, then not listening, otherwise
            // waiting.
            s.SoftwareColor = s.Software.EndsWith("同步活跃") ? C.Gold : !known ? C.Dim : !listening ? C.Bad : C.Warn;

            var syncBar = Field(form, "_lblSyncBar") as Label;
            if (syncBar != null && !syncBar.IsDisposed)
            {
                var bar = Field(form, "_syncBarAddr") as string;
                syncBar.Text = s.Software + (string.IsNullOrEmpty(bar) ? "" : "  |  " + bar);
            }

            var detail = (peer == DateTime.MinValue ? "尚未收到 APK 主动推送" : "最近推送：" + peer.ToString("MM-dd HH:mm:ss")) + "\n" +
                         (pulled == DateTime.MinValue ? "尚未观察到成功拉取" : "最近拉取：" + pulled.ToString("MM-dd HH:mm:ss") + " · " + pd);
            // ADB path order: the textbox text with spaces and quotes trimmed, then adb.exe beside
            // the application, then a fixed path. Probe reports it if none exists.
            var path = "";
            var adb = Field(form, "_txtAdb") as TextBox;
            if (adb != null) path = adb.Text.Trim().Trim('"');
            if (!File.Exists(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
            if (!File.Exists(path)) path = @"D:\leidian\LDPlayer9\adb.exe";
            lock (gate)
            {
                // Throttles to one probe in flight and one queue every five seconds. next is set
                // when queuing, not when the probe finishes.
                if (!disposed && !busy && now >= next)
                {
                    busy = true;
                    next = now.AddSeconds(5);
                    var captured = path;
                    ThreadPool.QueueUserWorkItem(_ => Probe(captured, sync));
                }
                // A finished probe older than 15 s is shown as timed out in warning colour. Before
                // the first probe, the initial 检测中 text is shown.
                var stale = checkedAt != DateTime.MinValue && (now - checkedAt).TotalSeconds > 15;
                s.Emulator = "模拟器 · " + (stale ? "检测超时" : adbText);
                s.EmulatorColor = stale ? C.Warn : adbColor;
                s.Detail = detail + (pushDetail.Length > 0 ? "\n" + pushDetail : "") + "\nADB：" + adbDetail + "\nADB 在线不代表已完成数据同步。点击打开连接设置。";
            }
            return s;
        }

        /// <summary>
        /// Runs on a pool thread. Text, detail and colour are stored together under the lock only
        /// after the push check, so Read never mixes results from two probes.
        /// </summary>
        private void Probe(string path, object sync)
        {
            // These defaults remain if Process throws, with the exception message as detail.
            var text = "检测失败"; var detail = ""; var color = C.Bad;
            try
            {
                if (!File.Exists(path)) { text = "未找到 ADB"; detail = "请在连接设置中指定 ADB 路径"; }
                else using (var p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(path, "devices") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    var output = new StringBuilder();
                    var errors = new StringBuilder();
                    // Output is read asynchronously so a full pipe cannot stall adb during the
                    // timed wait. Each builder is locked because the events arrive on other
                    // threads.
                    p.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    p.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(2500))
                    {
                        try { p.Kill(); } catch { }
                        text = "检测超时"; detail = "ADB 未在 2.5 秒内返回";
                    }
                    else
                    {
                        // The parameterless wait after the timed one also waits for the async
                        // output handlers to drain, so the builders hold the full output.
                        p.WaitForExit();
                        if (p.ExitCode != 0) { text = "检测失败"; lock (errors) detail = errors.ToString().Trim(); }
                        else
                        {
                            string listing;
                            lock (output) listing = output.ToString();
                            text = DescribeAdb(listing);
                            detail = listing.Trim();
                            // Connected is gold, no device is dim, and unauthorized or offline is
                            // warning.
                            color = text == "已连接" ? C.Gold : text == "未发现设备" ? C.Dim : C.Warn;
                        }
                    }
                }
            }
            catch (Exception ex) { detail = ex.Message; }
            // The push check runs whatever the ADB result, and before busy is cleared, so it falls
            // under the same five-second throttle.
            ProbePush(sync, path);
            lock (gate)
            {
                if (!disposed) { adbText = text; adbDetail = detail; adbColor = color; checkedAt = DateTime.Now; }
                busy = false;
            }
        }

        /// <summary>
        /// GET on loopback with a 1.8 s timeout and no proxy. It is true only for status 200 with a
        /// trimmed body of exactly "KUAIPI OK". Any exception, including timeouts and error
        /// statuses that GetResponse throws on, gives false.
        /// </summary>
        internal static bool CheckPush(int port)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
                request.Proxy = null; request.Timeout = 1800; request.ReadWriteTimeout = 1800; request.KeepAlive = false;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return response.StatusCode == HttpStatusCode.OK && reader.ReadToEnd().Trim() == "KUAIPI OK";
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the new port or 0. It needs Running, an existing listener and a live _tTcp
        /// thread. Ports 8766–8770 are tried in order, skipping the failed one; with 8766 failed,
        /// 8767 is tried first. The first one that binds exclusively is used.
        /// </summary>
        internal static int RecoverListener(object sync)
        {
            if (sync == null || !Equals(Field(sync, "Running"), true)) return 0;
            var old = Field(sync, "_tcp") as TcpListener;
            var thread = Field(sync, "_tTcp") as Thread;
            if (old == null || thread == null || !thread.IsAlive) return 0;
            var type = sync.GetType();
            var tcpField = type.GetField("_tcp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var portField = type.GetField("Port", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // ActivePort is static, so it is read from the type and set with a null target.
            var activeField = type.GetField("ActivePort", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (tcpField == null || portField == null || activeField == null) return 0;
            var failedPort = (int)portField.GetValue(sync);
            for (var p = 8766; p <= 8770; p++)
            {
                if (p == failedPort) continue;
                var candidate = new TcpListener(IPAddress.Any, p);
                // A port that cannot be bound is stopped and skipped.
                try { candidate.ExclusiveAddressUse = true; candidate.Start(); }
                catch { candidate.Stop(); continue; }
                // Rechecked after binding: if sync stopped or its listener was replaced meanwhile,
                // the new socket is discarded and nothing changes.
                if (!Equals(Field(sync, "Running"), true) || !ReferenceEquals(Field(sync, "_tcp"), old))
                {
                    candidate.Stop();
                    return 0;
                }
                try
                {
                    // Swap order is Port, ActivePort, listener, then stopping the old one. Any
                    // failure restores the old listener and port and releases the new socket.
                    portField.SetValue(sync, p);
                    activeField.SetValue(null, p);
                    tcpField.SetValue(sync, candidate);
                    old.Stop();
                    return p;
                }
                catch
                {
                    tcpField.SetValue(sync, old);
                    portField.SetValue(sync, failedPort);
                    activeField.SetValue(null, failedPort);
                    candidate.Stop();
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Called from Probe after the ADB check. It decides on recovery under the lock but runs
        /// the HTTP checks and ADB calls outside it.
        /// </summary>
        private void ProbePush(object sync, string adbPath)
        {
            if (sync == null || !Equals(Field(sync, "Running"), true)) return;
            int port;
            try { port = (int)Field(sync, "Port"); } catch { return; }
            var listener = Field(sync, "_tcp");
            lock (gate)
            {
                // A new listener instance gets a fresh two-failure count and one recovery attempt.
                if (!ReferenceEquals(checkedListener, listener))
                {
                    checkedListener = listener;
                    failedPushChecks = 0;
                    recoveryTried = false;
                }
            }
            var ok = CheckPush(port);
            var recover = false;
            lock (gate)
            {
                if (disposed) return;
                failedPushChecks = ok ? 0 : failedPushChecks + 1;
                pushDetail = ok ? "本机推送端点可访问：" + port : "本机推送端点不可访问：" + port + "；ADB 反向转发可能失效";
                // Needs two failures in a row: fail, fail triggers recovery on the second, while
                // fail, ok, fail does not. recoveryTried is set under the lock so only one probe
                // starts it.
                if (!ok && failedPushChecks >= 2 && !recoveryTried)
                {
                    recoveryTried = true;
                    recover = true;
                }
            }
            if (!recover) return;
            var recovered = RecoverListener(sync);
            if (recovered == 0) return;
            // Marks the new listener as already checked, so counters are not reset and no further
            // automatic recovery happens for it.
            lock (gate) checkedListener = Field(sync, "_tcp");
            Thread.Sleep(400);
            var recoveryOk = CheckPush(recovered);
            lock (gate) pushDetail = recoveryOk ? "已自动恢复推送监听：端口 " + recovered : "已创建备用监听：端口 " + recovered + "，但端点回读失败";
            // Re-mapping happens only if the new endpoint answered and adb exists.
            if (recoveryOk && File.Exists(adbPath))
            {
                try
                {
                    var list = RunAdb(adbPath, "devices");
                    foreach (var raw in list.Split('\n'))
                    {
                        var p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length >= 2 && p[1] == "device" && (p[0].StartsWith("emulator-") || p[0].StartsWith("127.0.0.1:")))
                            RunAdb(adbPath, "-s " + p[0] + " reverse tcp:8766 tcp:" + recovered);
                    }
                }
                catch (Exception ex)
                {
                    // An ADB failure is appended to the recovery message rather than replacing it.
                    lock (gate) pushDetail += "；ADB 恢复失败：" + ex.Message;
                }
            }
        }

        /// <summary>
        /// Uses the same async read pattern as Probe but throws instead of returning a status:
        /// TimeoutException after 3 s, or IOException carrying stderr on a non-zero exit.
        /// </summary>
        private static string RunAdb(string path, string args)
        {
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(path, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var output = new StringBuilder(); var errors = new StringBuilder();
                p.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(3000)) { try { p.Kill(); } catch { } throw new TimeoutException("ADB timeout"); }
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(errors.ToString());
                return output.ToString();
            }
        }

        /// <summary>
        /// Sets disposed under the lock so pending probe and pull callbacks stop storing results,
        /// then detaches the pull delegate.
        /// </summary>
        public void Dispose() { lock (gate) disposed = true; UnobservePull(); }
    }

    internal static class ButtonAudit
    {
        /// <summary>
        /// Overwrites button-audit.txt in a kq4 folder under the temp path on each call, with a
        /// TOTAL/MISSING summary as the last row. Any failure is swallowed.
        /// </summary>
        public static void Write(Control root)
        {
            try
            {
                var rows = new List<string>();
                var total = 0;
                var missing = 0;
                Walk(root, rows, ref total, ref missing);
                rows.Add("TOTAL=" + total + " MISSING=" + missing);
                var dir = Path.Combine(Path.GetTempPath(), "kq4");
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "button-audit.txt"), rows.ToArray());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Depth-first over the control tree. A button counts as bound only if Control's private
        /// EventClick key and Component's protected Events list both resolve and the list holds a
        /// handler for that key (Mono names the key ClickEvent). Any failed lookup counts the button as missing.
        /// </summary>
        private static void Walk(Control c, List<string> rows, ref int total, ref int missing)
        {
            // Controls that are not SkinButton give null and are only recursed into.
            var b = c as SkinButton;
            if (b != null)
            {
                total++;
                var eventClick = typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic);
                var eventsProp = typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
                var events = eventsProp == null ? null : eventsProp.GetValue(b.Target, null) as System.ComponentModel.EventHandlerList;
                var bound = eventClick != null && events != null && events[eventClick.GetValue(null)] != null;
                if (!bound) missing++;
                rows.Add((bound ? "BOUND " : "CHECK ") + b.Target.Text);
            }
            foreach (Control child in c.Controls) Walk(child, rows, ref total, ref missing);
        }
    }
}
