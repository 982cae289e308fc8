/*
 * Shows timed radio captions as an overlay on a game window and keeps a scrollable transcript,
 * driven by JSON files in one directory. RadioSubtitles polls every 100 ms: Tick reloads
 * captions.json only when its write time or length changes, picks the newest entry, checks
 * status.json and the window layout, and then positions, fades or hides the overlay. ShowHistory
 * builds a settings and transcript form whose controls change the shared mode and vertical fields,
 * save them and call Tick at once. RadioSubtitleDemo writes captions.json itself and runs the same
 * class in demo mode, which skips the status and game-window checks.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// A message-only window that receives the global hotkey and owns the poll timer, the overlay and
/// the optional history form; Dispose must run so the hotkey and timer are released.
/// </summary>
internal sealed class RadioSubtitles : NativeWindow, IDisposable {
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window, uint flag);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, int msg, IntPtr unused, ref Point position);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);
    const int HotkeyID = 0x4154;
    readonly string root;
    readonly bool demo;
    Dictionary<string, object> document;
    string displayedHistory;
    Button visibility;
    IntPtr gameWindow;
    int mode;
    bool suppressed, registered;
    Form history;
    RichTextBox transcript;
    Label notice;
    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, the same clock the caption and status files use.
    /// </summary>
    internal static long Milliseconds { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; } }
    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a null value, so callers never test for
    /// null. A JSON true becomes "True", which is why flags are compared to that string.
    /// </summary>
    static string Text(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : ""; }
    /// <summary>
    /// Non-numeric or missing values come back as 0, so callers treat 0 or below as absent.
    /// </summary>
    static long Number(Dictionary<string, object> d, string k) { long n; long.TryParse(Text(d, k), out n); return n; }
    /// <summary>
    /// Throws when the file is missing or larger than max bytes; every caller catches this. The
    /// share flags let a writer keep replacing the file while it is being read.
    /// </summary>
    Dictionary<string, object> Read(string name, int max) {
        string p = Path.Combine(root, name);
        if (new FileInfo(p).Length > max) throw new IOException("oversized subtitle state");
        using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var r = new StreamReader(s)) return json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
    }
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 3000000 };
    readonly RadioSubtitleOverlay overlay = new RadioSubtitleOverlay();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    long captionWrite = -1, captionLength = -1;
    int vertical = 82;
    string session = "", historySignature = "";
    internal RadioSubtitles(string directory, bool isDemo) {
        root = directory; demo = isDemo;
        // A missing or unreadable settings file keeps the defaults (mode 0, vertical 82). A file
        // that lacks "vertical" parses to 0 and is clamped up to 20.
        try { var d = Read("subtitle-settings.json", 4096); mode = (int)Math.Max(0, Math.Min(2, Number(d, "mode"))); vertical = (int)Math.Max(20, Math.Min(95, Number(d, "vertical"))); } catch {}
        // Parent -3 is HWND_MESSAGE, so this window is never shown and exists only to receive
        // WM_HOTKEY.
        CreateHandle(new CreateParams { Caption = "ATLAS Radio subtitle controls", Parent = new IntPtr(-3) });
        // Modifiers 0x4006 are Ctrl, Shift and no-repeat, and key 0x79 is F10. The result is kept
        // so Dispose only unregisters a hotkey that was actually registered.
        registered = RegisterHotKey(Handle, HotkeyID, 0x4006, 0x79);
        timer.Tick += delegate { Tick(); };
        timer.Start();
    }
    /// <summary>
    /// Tick is called straight away so the overlay hides or shows without waiting for the next
    /// timer tick.
    /// </summary>
    void ToggleVisibility() {
        suppressed = !suppressed;
        UpdateVisibilityButton();
        Tick();
    }
    void UpdateVisibilityButton() {
        if (visibility != null && !visibility.IsDisposed) {
            // Mode 2 turns subtitles off entirely, so hiding them has no meaning and the button is
            // disabled.
            visibility.Enabled = mode != 2;
            visibility.Text = mode == 2 ? "Subtitles off" : (suppressed ? "Show subtitles" : "Hide subtitles");
        }
    }
    protected override void WndProc(ref Message m) {
        // 0x0312 is WM_HOTKEY; the id check ignores hotkeys registered by other code.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == HotkeyID) ToggleVisibility();
        base.WndProc(ref m);
    }
    /// <summary>
    /// Splits text into caption-sized phrases. A phrase is closed before a word would push it past
    /// 120 characters, or after a word ending in . ! ? or ; once it has reached 55 characters. A
    /// single word longer than 120 stays whole.
    /// </summary>
    internal static string[] Phrases(string text) {
        var raw = Regex.Split(text.Trim(), @"\s+"); var phrases = new List<string>(); string current = "";
        foreach (string word in raw) {
            if (current.Length > 0 && current.Length + word.Length + 1 > 120) { phrases.Add(current); current = ""; }
            current += (current.Length == 0 ? "" : " ") + word;
            if (current.Length >= 55 && Regex.IsMatch(word, @"[.!?;]$")) { phrases.Add(current); current = ""; }
        }
        if (current.Length > 0) phrases.Add(current);
        return phrases.ToArray();
    }
    /// <summary>
    /// Centres a box horizontally and places it at percent of the free height. For a 1920x1080 game
    /// at 82%: height 100, width min(1000, 1228) = 1000, x = Left + 460, y = Top + 980*82/100 = Top
    /// + 803. The final clamps keep the box inside the game rectangle.
    /// </summary>
    internal static Rectangle OverlayBounds(Rectangle game, int percent) {
        percent = Math.Max(20, Math.Min(95, percent));
        int height = Math.Min(100, Math.Max(64, game.Height - 24));
        int width = Math.Min(1000, Math.Max(360, (int)(game.Width * 0.64)));
        width = Math.Min(width, Math.Max(240, game.Width - 40));
        int x = game.Left + ((game.Width - width) / 2);
        int y = game.Top + ((game.Height - height) * percent / 100);
        x = Math.Max(game.Left, Math.Min(game.Right - width, x));
        y = Math.Max(game.Top, Math.Min(game.Bottom - height, y));
        return new Rectangle(x, y, width, height);
    }
    /// <summary>
    /// For a 1920x1040 work area and an 800x600 preferred size, the result is 800x600 at offset
    /// (560, 220). On small screens each side shrinks to the area minus 32, but never below
    /// 360x300.
    /// </summary>
    internal static Rectangle DialogBounds(Rectangle work, Size preferred) {
        int width = Math.Min(preferred.Width, Math.Max(360, work.Width - 32));
        int height = Math.Min(preferred.Height, Math.Max(300, work.Height - 32));
        return new Rectangle(work.Left + ((work.Width - width) / 2), work.Top + ((work.Height - height) / 2), width, height);
    }
    /// <summary>
    /// Checks that overlay and dialog rectangles stay inside typical screen sizes at the lowest,
    /// default and highest heights. The offset origin at (-37, 23) exercises the position
    /// arithmetic with a negative left edge.
    /// </summary>
    internal static bool LayoutSelfTest() {
        Size[] sizes = { new Size(2560, 1440), new Size(1920, 1080), new Size(1600, 900), new Size(1366, 768), new Size(1280, 720), new Size(1024, 600) };
        foreach (Size size in sizes) {
            var game = new Rectangle(-37, 23, size.Width, size.Height);
            foreach (int percent in new[] { 20, 82, 95 }) if (!game.Contains(OverlayBounds(game, percent))) return false;
            var dialog = DialogBounds(game, new Size(800, 600));
            if (!game.Contains(dialog) || dialog.Width < 360 || dialog.Height < 300) return false;
        }
        return true;
    }
    /// <summary>
    /// Returns false when the overlay should not be drawn. In demo mode the foreground window
    /// stands in for the game.
    /// </summary>
    bool GameBounds(out Rectangle bounds) {
        bounds = Rectangle.Empty;
        var foreground = GetForegroundWindow();
        IntPtr game = foreground;
        if (!demo) {
            // The cached handle is reused until its window stops being visible, which saves a
            // process scan on every 100 ms tick.
            if (gameWindow == IntPtr.Zero || !IsWindowVisible(gameWindow)) {
                gameWindow = IntPtr.Zero;
                foreach (var p in Process.GetProcessesByName("DCS")) using (p) if (gameWindow == IntPtr.Zero && IsWindowVisible(p.MainWindowHandle)) gameWindow = p.MainWindowHandle;
            }
            game = gameWindow;
            if (game == IntPtr.Zero || IsIconic(game)) return false;
        }
        RECT rect;
        if (!GetWindowRect(game, out rect)) return false;
        bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        // When another window has focus, the subtitle is drawn only if that window does not
        // overlap the subtitle area and the root window under three probe points (two corners and
        // the centre) is the game or the visible overlay itself.
        if (!demo && foreground != game) {
            var subtitle = OverlayBounds(bounds, vertical);
            if (foreground != IntPtr.Zero && foreground != overlay.Handle && GetWindowRect(foreground, out rect) && subtitle.IntersectsWith(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom))) return false;
            foreach (Point point in new[] { new Point(subtitle.Left + 2, subtitle.Top + 2), new Point(subtitle.Right - 3, subtitle.Bottom - 3), new Point(subtitle.Left + subtitle.Width / 2, subtitle.Top + subtitle.Height / 2) }) {
                // Flag 2 is GA_ROOT, so a hit on a child control counts as its top-level window.
                IntPtr hit = GetAncestor(WindowFromPoint(point), 2);
                if (hit != game && !(overlay.Visible && hit == overlay.Handle)) return false;
            }
        }
        // Windows smaller than 500x300 get no overlay.
        return bounds.Width >= 500 && bounds.Height >= 300;
    }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    void Tick() {
        try {
            var file = new FileInfo(Path.Combine(root, "captions.json"));
            long write = file.LastWriteTimeUtc.Ticks, length = file.Length;
            // Reparsing a file of up to 2.5 MB every 100 ms is avoided by reusing the parsed
            // document until the file's timestamp or size changes.
            if (document == null || write != captionWrite || length != captionLength) { document = Read("captions.json", 2500000); captionWrite = write; captionLength = length; }
            string current = Text(document, "session");
            // A new session discards the transcript signature so the history is rebuilt, and hides
            // any caption left over from the old session.
            if (current != session) { session = current; historySignature = ""; overlay.Hide(); }
            RefreshHistory();
            // Mode 2 is Off, matching the third choice in the history form; suppressed is the
            // hotkey or button toggle.
            if (mode == 2 || suppressed || Text(document, "active") != "True") { overlay.Hide(); return; }
            if (!demo) {
                var status = Read("status.json", 65536);
                // status "updated" is in seconds. It must be between 2 s in the future and 4 s
                // old, so a stalled writer hides subtitles within a few seconds.
                long age = Milliseconds / 1000 - Number(status, "updated");
                if (Text(status, "state") != "CONNECTED" || age < -2 || age > 4 || Text(status, "unit_id") != Text(document, "unit_id")) { overlay.Hide(); return; }
            }
            var entries = document["entries"] as System.Collections.IEnumerable;
            if (entries == null) { overlay.Hide(); return; }
            Dictionary<string, object> newest = null; long at = 0; string text = "", label = ""; long spoken = 0, visibleUntil = 0;
            foreach (object o in entries) {
                var e = o as Dictionary<string, object>; if (e == null) continue;
                // An entry with no start time is a heard call; mode 1 (replies only) skips these.
                bool heard = Number(e, "started_at_ms") <= 0;
                if (heard && mode == 1) continue;
                long time = heard ? Number(e, "at_ms") : Number(e, "started_at_ms");
                // The latest timestamp wins, and on a tie the later entry in the list wins.
                // Because at starts at 0, entries with negative times are never picked.
                if (time < at) continue;
                at = time; newest = e; text = Text(e, heard ? "heard" : "response"); label = heard ? "HEARD" : Text(e, "label");
                // A heard caption stays up 45 ms per character, between 1.8 s and 10 s; for
                // example 100 characters gives 4500 ms.
                spoken = heard ? Math.Min(10000, Math.Max(1800, text.Length * 45)) : Number(e, "duration_ms");
                visibleUntil = heard ? at + spoken : Number(e, "finished_at_ms");
            }
            long now = Milliseconds;
            // Hides entries stamped more than 1 s in the future and durations outside 0 to 120 s.
            if (newest == null || text.Length == 0 || now < at - 1000 || spoken < 0 || spoken > 120000) { overlay.Hide(); return; }
            // With no finished time, a reply ends at least 1 s after it starts; for example a
            // 12000 ms reply with finished_at_ms 0 ends at at + 12000.
            long end = visibleUntil > 0 ? visibleUntil : at + Math.Max(1000, spoken), sinceEnd = now - end;
            if (sinceEnd > 6000) { overlay.Hide(); return; }
            Rectangle game;
            if (!GameBounds(out game)) { overlay.Hide(); return; }
            var phrases = Phrases(text); if (phrases.Length == 0) { overlay.Hide(); return; }
            // Phrases advance evenly over the spoken time. With 3 phrases, a 12000 ms duration and
            // 5000 ms elapsed, the index is 5000*3/12000 = 1, clamped to the last phrase once time
            // runs out.
            int index = (int)Math.Max(0, Math.Min(phrases.Length - 1, (now - at) * phrases.Length / Math.Max(1000, spoken)));
            bool changed = overlay.Caption != phrases[index] || overlay.Station != label;
            overlay.Caption = phrases[index]; overlay.Station = label;
            var bounds = OverlayBounds(game, vertical);
            // Bounds are set on every tick so the overlay follows the game window when it moves or
            // resizes.
            overlay.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            // Full opacity until 4.8 s after the end, then a linear fade to 6 s. At 5400 ms the
            // opacity is 0.88*600/1200 = 0.44, with a floor of 0.05.
            overlay.Opacity = sinceEnd > 4800 ? Math.Max(0.05, 0.88 * (6000 - sinceEnd) / 1200d) : 0.88;
            // Repainting only when the text or label changes avoids redrawing the overlay ten
            // times a second.
            if (changed) overlay.Invalidate();
            if (!overlay.Visible) overlay.Show();
        } catch { overlay.Hide(); }
    }
    void Save() {
        // The anonymous object serializes to the same "mode" and "vertical" keys the constructor
        // reads; write failures are ignored.
        try { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "subtitle-settings.json"), json.Serialize(new { mode, vertical })); } catch {}
    }
    internal void ShowHistory(IWin32Window owner, Control container = null) {
        // Only one history form exists at a time; a second call brings the existing one forward.
        if (history != null && !history.IsDisposed) { history.Show(); history.Activate(); return; }
        var work = Screen.FromHandle(owner.Handle).WorkingArea;
        var bounds = DialogBounds(work, new Size(800, 600));
        history = new Form { Text = "ATLAS Radio · Transcript & subtitles", ClientSize = bounds.Size, MinimumSize = new Size(Math.Min(650, bounds.Width), Math.Min(450, bounds.Height)), BackColor = Color.White, Font = new Font("Segoe UI", 10F), StartPosition = FormStartPosition.Manual, Location = bounds.Location };
        var header = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Color.FromArgb(247, 244, 235) }; history.Controls.Add(header);
        var title = new Label { Text = "Your radio transcript", Font = new Font("Segoe UI", 18F), Left = 20, Top = 14, Width = 400, Height = 34 }; header.Controls.Add(title);
        // Item order must match the mode numbers used by Tick: 0 shows heard calls and replies, 1
        // shows replies only, 2 is off.
        var choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 20, Top = 63, Width = 220 }; choices.Items.AddRange(new object[] { "Subtitles: HEARD + ATC", "Subtitles: ATC only", "Subtitles: Off" }); choices.SelectedIndex = mode; header.Controls.Add(choices);
        var positionLabel = new Label { Text = "Height (%)", Left = 260, Top = 67, Width = 90 }; header.Controls.Add(positionLabel);
        var position = new NumericUpDown { Minimum = 20, Maximum = 95, Value = vertical, Left = 350, Top = 63, Width = 70 }; header.Controls.Add(position);
        visibility = new Button { Left = 438, Top = 60, Width = 120, Height = 30 }; visibility.Click += delegate { ToggleVisibility(); }; header.Controls.Add(visibility); UpdateVisibilityButton();
        header.Controls.Add(new Label { Text = "Ctrl + Shift + F10", Left = 564, Top = 67, AutoSize = true });
        notice = new Label { Dock = DockStyle.Bottom, Height = 49, Padding = new Padding(16, 9, 16, 0), ForeColor = Color.DimGray, Text = "Waiting for authenticated ATLAS text. Desktop subtitles require DCS windowed or borderless mode. VR uses this Radio transcript." };
        history.Controls.Add(notice);
        transcript = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Color.FromArgb(30, 30, 30), Font = new Font("Segoe UI", 11F), DetectUrls = false }; history.Controls.Add(transcript); transcript.BringToFront();
        // Choosing a mode clears the hotkey suppression so the new choice takes effect at once.
        choices.SelectedIndexChanged += delegate { mode = choices.SelectedIndex; suppressed = false; UpdateVisibilityButton(); Save(); Tick(); };
        position.ValueChanged += delegate { vertical = (int)position.Value; Save(); Tick(); };
        // Clearing these fields makes RefreshHistory and UpdateVisibilityButton skip the disposed
        // controls until the form is built again.
        history.FormClosed += delegate { history = null; transcript = null; notice = null; visibility = null; };
        // The cleared signature and null displayedHistory force a full render that is pinned to
        // the end.
        historySignature = ""; displayedHistory = null; RefreshHistory();
        // When a container is given, the form is hosted as a borderless child filling it instead
        // of as an owned window.
        if (container != null) {
            history.TopLevel = false;
            history.ShowInTaskbar = false;
            history.FormBorderStyle = FormBorderStyle.None;
            history.MinimumSize = Size.Empty; // unconstrain for embedded hosting
            history.Dock = DockStyle.Fill;
            container.Controls.Add(history);
            history.Show();
        } else {
            history.Show(owner);
        }
    }
    /// <summary>
    /// Rebuilds the transcript only when the session or updated_ms changes. Replies are listed only
    /// when they have a start time, matching how Tick tells heard calls from replies.
    /// </summary>
    void RefreshHistory() {
        if (transcript == null || document == null) return;
        string signature = Text(document, "session") + ":" + Text(document, "updated_ms");
        if (signature == historySignature) return;
        historySignature = signature;
        var lines = new StringBuilder();
        var entries = document["entries"] as System.Collections.IEnumerable;
        if (entries != null) foreach (object o in entries) {
            var e = o as Dictionary<string, object>; if (e == null) continue;
            if (Text(e, "heard") != "") lines.Append("HEARD  ·  ").Append(Text(e, "heard")).AppendLine().AppendLine();
            if (Number(e, "started_at_ms") > 0 && Text(e, "response") != "") lines.Append(Text(e, "label")).Append("  ·  ").Append(Text(e, "response")).AppendLine().AppendLine();
        }
        string text = lines.ToString();
        if (displayedHistory != text) {
            int start = transcript.SelectionStart, length = transcript.SelectionLength;
            // The view follows new text when nothing is selected and both the caret and the last
            // visible character are at the end; otherwise the reader's position is kept.
            bool pinned = displayedHistory == null || (length == 0 && transcript.GetCharIndexFromPosition(new Point(transcript.ClientSize.Width - 1, transcript.ClientSize.Height - 1)) >= transcript.TextLength - 1 && start >= transcript.TextLength - 1);
            Point scroll = new Point();
            // 0x04DD is EM_GETSCROLLPOS and 0x04DE is EM_SETSCROLLPOS, used to save and restore
            // the scroll offset around the text replacement.
            if (!pinned) SendMessage(transcript.Handle, 0x04DD, IntPtr.Zero, ref scroll);
            transcript.Text = text; displayedHistory = text;
            if (pinned) { transcript.Select(transcript.TextLength, 0); transcript.ScrollToCaret(); }
            else { start = Math.Min(start, transcript.TextLength); transcript.Select(start, Math.Min(length, transcript.TextLength - start)); SendMessage(transcript.Handle, 0x04DE, IntPtr.Zero, ref scroll); }
        }
        if (notice != null) { string error = Text(document, "last_error"); notice.Text = Text(document, "active") == "True" ? (error != "" ? "Subtitle delivery issue: " + error : "Only this aircraft's recognized calls and transmitted replies are shown. Ctrl + Shift + F10 hides subtitles. DCS borderless/windowed mode supported.") : "Radio disconnected. This session's transcript is retained until the next authenticated connection."; }
    }
    /// <summary>
    /// The timer stops first so no Tick runs against the disposed overlay, and the hotkey is
    /// unregistered while the handle still exists.
    /// </summary>
    public void Dispose() { timer.Stop(); timer.Dispose(); if (registered) UnregisterHotKey(Handle, HotkeyID); overlay.Dispose(); if (history != null) history.Dispose(); DestroyHandle(); }
}

/// <summary>
/// Runs a local preview: buttons append entries to captions.json and the timer picks them up
/// through the normal file path.
/// </summary>
internal static class RadioSubtitleDemo {
    internal static void Run(string root) {
        Directory.CreateDirectory(root);
        var json = new JavaScriptSerializer();
        var entries = new List<object>();
        // Each call rewrites the whole file with all entries so far. An empty reply makes a heard
        // entry (started_at_ms 0); otherwise it makes a 12 s reply with no finished time.
        var add = new Action<string, string, string>(delegate(string heard, string reply, string label) {
            long now = RadioSubtitles.Milliseconds;
            entries.Add(new { id = Guid.NewGuid().ToString("N"), heard, response = reply, label, at_ms = now, started_at_ms = reply == "" ? 0 : now, finished_at_ms = 0, duration_ms = reply == "" ? 0 : 12000 });
            // active = true serializes as JSON true, which Text reads back as "True"; unit_id is
            // not checked in demo mode.
            File.WriteAllText(Path.Combine(root, "captions.json"), json.Serialize(new { active = true, unit_id = 42, session = "local-subtitle-demo", updated_ms = now, entries }));
        });
        var form = new Form { Text = "ATLAS Radio · Local subtitle trial", ClientSize = new Size(1150, 720), BackColor = Color.FromArgb(27, 34, 38), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 12F) };
        var title = new Label { Text = "LOCAL SUBTITLE TRIAL", Left = 40, Top = 30, Width = 800, Height = 45, ForeColor = RadioSubtitleOverlay.Gold, Font = new Font("Segoe UI", 22F) }; form.Controls.Add(title);
        var body = new Label { Text = "A desktop preview, not a live DCS flight.\nSubtitles fade, pass mouse clicks through and keep a transcript in Radio.\nCtrl + Shift + F10 hides or shows subtitles.", Left = 42, Top = 95, Width = 1050, Height = 100, ForeColor = Color.White }; form.Controls.Add(body);
        var subtitles = new RadioSubtitles(root, true);
        try {
            var historyButton = new Button { Text = "Transcript and subtitle settings", UseVisualStyleBackColor = true, Left = 40, Top = 215, Width = 330, Height = 45 }; form.Controls.Add(historyButton);
            historyButton.Click += delegate { subtitles.ShowHistory(form); };
            var receive = new Button { Text = "Receive pilot call", UseVisualStyleBackColor = true, Left = 400, Top = 215, Width = 240, Height = 45 }; form.Controls.Add(receive);
            receive.Click += delegate { add("Tower, Viper one one, midfield break.", "", ""); };
            var reply = new Button { Text = "Transmit Tower reply", UseVisualStyleBackColor = true, Left = 665, Top = 215, Width = 280, Height = 45 }; form.Controls.Add(reply);
            reply.Click += delegate { add("", "Viper one one, cleared to land runway one three.", "BATUMI TOWER"); };
            var clicks = new Label { Text = "Cockpit input test: 0 clicks", Left = 80, Top = 460, Width = 800, Height = 35, ForeColor = Color.White }; form.Controls.Add(clicks);
            int count = 0;
            // A target placed under the caption area to show that clicks reach the window beneath
            // the overlay.
            var clickable = new Button { Text = "Click through the subtitle here", Left = 300, Top = 520, Width = 550, Height = 90 }; form.Controls.Add(clickable);
            clickable.Click += delegate { count++; clicks.Text = "Cockpit input test: " + count + " clicks — input passed through"; };
            // The first caption is written only once the form is shown, so the demo window is in
            // the foreground when GameBounds checks it.
            form.Shown += delegate { add("", "Viper one one, break left at midfield. Cleared to land runway one three.", "BATUMI TOWER"); };
            Application.Run(form);
        } finally { if (subtitles != null) subtitles.Dispose(); }
    }
}
