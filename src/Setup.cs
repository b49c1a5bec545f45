/*
 * Runs an install or removal as a separate elevated process and streams its progress back to the
 * window over a named pipe created for that one operation. ProgressStore owns the server end of
 * each pipe and keeps only the latest parsed line. ProgressPublisher is the client end, writing
 * "percent, tab, message, newline" records. SetupWindow creates the pipe, launches the process on
 * the thread pool, polls the store every 100 ms from a UI timer, and on exit marshals Finish back
 * to the UI thread to check the result and delete the pipe. PreviewGate paints a message where the
 * typing box would be when typing isn't available.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Holds one pipe-backed Job per operation ID, keyed by the 32-hex-digit string that Create
/// generates.
/// </summary>
internal sealed class ProgressStore : IDisposable
{
    /// <summary>
    /// Server and client both build the pipe name from this prefix plus the ID, so the two sides
    /// meet only when the IDs match.
    /// </summary>
    internal const string Prefix = "YangiOzbekAlifbosi.Progress.";
    private sealed class Job : IDisposable
    {
        internal readonly NamedPipeServerStream Pipe;
        /// <summary>
        /// Written by the asynchronous read callback and read by the UI timer, so it is volatile;
        /// each parsed line overwrites the one before.
        /// </summary>
        internal volatile ProgressEntry Latest;
        /// <summary>
        /// Set in the finally block however reading stops, so WaitForEnd always sees an end, even
        /// after an error.
        /// </summary>
        internal volatile bool ReadEnded;
        internal Job(string id)
        {
            PipeSecurity security = new PipeSecurity();
            // Turning on protection without keeping inherited rules leaves the rule added next as
            // the only grant: full control for the current user's SID.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Allows one inbound instance; the asynchronous option is what lets
            // BeginWaitForConnection run without blocking the constructor.
            Pipe = new NamedPipeServerStream(Prefix + id, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
            // Waiting starts at construction, so the pipe already exists when the elevated process
            // is launched and tries to connect.
            Pipe.BeginWaitForConnection(Read, null);
        }
        /// <summary>
        /// Runs on a callback thread and reads characters until the client closes its end. The
        /// UTF-8 decoder throws on invalid bytes, which ends the read.
        /// </summary>
        private void Read(IAsyncResult result)
        {
            try
            {
                Pipe.EndWaitForConnection(result);
                using (StreamReader reader = new StreamReader(Pipe, new UTF8Encoding(false, true)))
                {
                    StringBuilder line = new StringBuilder();
                    bool tooLong = false;
                    int next;
                    // Characters past 2048 are dropped and the line is marked too long, so the
                    // whole line is discarded at its newline. For example, a 3000-character line
                    // keeps 2048 characters, sets tooLong, and nothing is parsed. Text after the
                    // last newline is never parsed.
                    while ((next = reader.Read()) != -1)
                    {
                        if (next == '\n')
                        {
                            if (!tooLong)
                            {
                                ProgressEntry entry = ProgressEntry.Parse(line.ToString());
                                // A line that Parse rejects leaves the previous entry in place.
                                if (entry != null) Latest = entry;
                            }
                            line.Length = 0;
                            tooLong = false;
                        }
                        else if (line.Length < 2048) line.Append((char)next);
                        else tooLong = true;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (DecoderFallbackException) { }
            finally { ReadEnded = true; }
        }
        public void Dispose() { Pipe.Dispose(); }
    }
    private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();

    /// <summary>
    /// Accepts only the "N" format, 32 hex digits with no hyphens, which is exactly what Create
    /// produces, so an ID can't alter the pipe name beyond the prefix.
    /// </summary>
    internal static bool ValidId(string id) { Guid ignored; return Guid.TryParseExact(id, "N", out ignored); }

    internal string Create()
    {
        string id = Guid.NewGuid().ToString("N");
        jobs.Add(id, new Job(id));
        return id;
    }

    /// <summary>
    /// Throws for a malformed ID. Returns null for an unknown ID, or before any line has been
    /// parsed.
    /// </summary>
    internal ProgressEntry Latest(string id)
    {
        if (!ValidId(id)) throw new ArgumentException("Invalid operation ID");
        Job job;
        return jobs.TryGetValue(id, out job) ? job.Latest : null;
    }

    /// <summary>
    /// Unknown IDs are ignored. Disposing the job closes its server pipe, which ends any read still
    /// in progress.
    /// </summary>
    internal void Delete(string id)
    {
        Job job;
        if (!jobs.TryGetValue(id, out job)) return;
        jobs.Remove(id);
        job.Dispose();
    }

    /// <summary>
    /// Polls ReadEnded every 10 ms for at most 100 tries, about one second, so lines written just
    /// before the process exits can still be read. It returns quietly on timeout.
    /// </summary>
    internal void WaitForEnd(string id)
    {
        Job job;
        if (!jobs.TryGetValue(id, out job)) return;
        for (int i = 0; i < 100 && !job.ReadEnded; ++i) Thread.Sleep(10);
    }

    public void Dispose()
    {
        foreach (Job job in jobs.Values) job.Dispose();
        jobs.Clear();
    }
}

/// <summary>
/// Client end of a progress pipe. If connecting fails within 3 seconds, the pipe is disposed and
/// the exception rethrown, so no half-built publisher exists.
/// </summary>
internal sealed class ProgressPublisher : IDisposable
{
    private readonly NamedPipeClientStream pipe;
    /// <summary>
    /// Once set, every later Write does nothing; a slow or broken pipe switches progress off
    /// instead of stalling the caller.
    /// </summary>
    private bool unavailable;

    internal ProgressPublisher(string id)
    {
        if (!ProgressStore.ValidId(id)) throw new ArgumentException("Invalid operation ID");
        // With Anonymous impersonation, the server can't act under this client's identity.
        pipe = new NamedPipeClientStream(".", ProgressStore.Prefix + id, PipeDirection.Out,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);
        try { pipe.Connect(3000); }
        catch { pipe.Dispose(); throw; }
    }

    internal void Write(int percent, string message)
    {
        if (unavailable) return;
        // Tab separates the fields and newline ends a record, so they become spaces. For example,
        // Write(40, "a\tb") sends "40\ta b\n".
        message = message.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        // With the 2000-character cap, the percent, tab and ellipsis still fit under the reader's
        // 2048-character limit.
        if (message.Length > 2000) message = message.Substring(0, 2000) + "…";
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(percent + "\t" + message + "\n");
            System.Threading.Tasks.Task write = pipe.WriteAsync(data, 0, data.Length);
            // Observes the exception of a write that faults later, for example after the timeout
            // below, so it isn't left unobserved.
            write.ContinueWith(task => { var ignored = task.Exception; },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            // Waits at most 1.5 seconds; if the write hasn't finished, the pipe is closed and
            // publishing stops.
            if (!write.Wait(1500))
            {
                unavailable = true;
                pipe.Dispose();
            }
        }
        catch (IOException) { unavailable = true; pipe.Dispose(); }
        catch (ObjectDisposedException) { unavailable = true; }
        catch (AggregateException) { unavailable = true; pipe.Dispose(); }
    }

    public void Dispose()
    {
        unavailable = true;
        pipe.Dispose();
    }
}

/// <summary>
/// Main form. busy marks a running operation, preview marks the demo mode, showingResult keeps the
/// result banner up until resultUntil, and operationId names the current pipe. Most refresh methods
/// bail out early on busy or preview.
/// </summary>
internal sealed class SetupWindow : Form
{
    internal static readonly Color Ink = Color.FromArgb(20, 43, 60), Teal = Color.FromArgb(0, 119, 112), Muted = Color.FromArgb(99, 115, 129);
    private readonly Button install, remove;
    private readonly KeyboardDiagram keyboard;
    private readonly TextBox typing;
    private readonly PreviewGate gate;
    private readonly OperationProgress progress;
    private readonly Label previewLabel, progressAmount;
    private readonly System.Windows.Forms.Timer monitor;
    private readonly ProgressStore store = new ProgressStore();
    private readonly WindowKeyObserver keyObserver;
    private readonly LocalKeyboardState localKeys = new LocalKeyboardState();
    private bool busy, preview, showingResult;
    private DateTime resultUntil;
    private string operationId;
    private string lastError;
    /// <summary>
    /// Last resolved preview state, so UpdateInputGate only touches controls when it changes.
    /// Setting it to null forces the next call to apply the state again.
    /// </summary>
    private PreviewState? previousGate;

    private Label LabelAt(string text, int x, int y, int w, int h, float size, Color color, bool bold)
    {
        Label l = new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
        l.SetBounds(x, y, w, h); Controls.Add(l); return l;
    }

    private Button ButtonAt(string text, int x, Color bg, Color fg)
    {
        // Primary styling is chosen by whether the background equals Teal. Both buttons sit in one
        // row at y 558 and are anchored to the bottom left.
        ModernButton b = new ModernButton { Text = text, Primary = bg == Teal, Font = new Font("Segoe UI", 11, FontStyle.Bold),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        b.SetBounds(x, 558, 414, 48); Controls.Add(b); return b;
    }

    internal SetupWindow()
    {
        Text = "Yangi Özbek Alifbosi"; ClientSize = new Size(900, 636); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; BackColor = Color.FromArgb(247,249,251);
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        using (MemoryStream iconStream = new MemoryStream(SetupProgram.Resource("flag-icon")))
        using (Icon icon = new Icon(iconStream)) Icon = (Icon)icon.Clone();
        LabelAt("Yangi Özbek Alifbosi", 29, 24, 680, 46, 25f, Ink, true);
        ModernButton help = new ModernButton { Text = "&Yordam", HelpGlyph = true,
            Font = new Font("Segoe UI", 10, FontStyle.Bold), AccessibleName = "Yordam", TabIndex = 0 };
        help.SetBounds(810, 18, 60, 60);
        Controls.Add(help);
        help.Click += (s, e) => { using (HelpWindow guide = new HelpWindow(this)) guide.ShowDialog(this); };
        keyboard = new KeyboardDiagram(); keyboard.SetBounds(30, 88, 840, 336); Controls.Add(keyboard);
        previewLabel = LabelAt("Sinab ko‘ring", 30, 442, 748, 22, 10.0f, Muted, false);
        previewLabel.AutoEllipsis = true;
        progressAmount = LabelAt("", 790, 442, 80, 22, 10.0f, Teal, true);
        progressAmount.TextAlign = ContentAlignment.TopRight; progressAmount.Visible = false;
        typing = new PreviewTextBox { ScrollBars = ScrollBars.None, Font = new Font("Segoe UI", 17), BorderStyle = BorderStyle.FixedSingle, Enabled = false, Visible = false };
        typing.SetBounds(30, 472, 840, 60); Controls.Add(typing);
        // The typing box, gate and progress control share the same bounds; UpdateInputGate picks
        // between typing and gate, and PrepareInlineProgress raises progress above both.
        gate = new PreviewGate(); gate.SetBounds(30, 472, 840, 60); Controls.Add(gate);
        keyObserver = new WindowKeyObserver(
            this,
            (key, pressed) =>
            {
                // Local key state is updated first, so the indicators synced after the diagram
                // reflect this press.
                localKeys.Apply(key, pressed);
                keyboard.Press(key, pressed);
                SyncKeyboardIndicators();
            });
        typing.KeyPress += (s, e) =>
        {
            // The policy is checked on every keystroke, so if the layout changed since the last
            // timer tick, the key is swallowed and the gate redrawn.
            if (PreviewPolicy.Resolve(SetupProgram.Installed(), PreviewPolicy.CurrentLayout(), busy || preview) != PreviewState.Ready)
            { e.Handled = true; UpdateInputGate(); }
        };
        progress = new OperationProgress { Visible = false, AccessibleRole = AccessibleRole.ProgressBar };
        progress.SetBounds(30, 472, 840, 60);
        Controls.Add(progress);
        progress.HeaderChanged += (message, amount) =>
        {
            // The comparisons skip Text assignments that would only repaint unchanged labels.
            if (previewLabel.Text != message) previewLabel.Text = message;
            if (progressAmount.Text != amount) progressAmount.Text = amount;
            previewLabel.ForeColor = progress.HeaderColor; progressAmount.ForeColor = progress.AccentColor;
            progressAmount.Visible = progress.Visible;
        };
        install = ButtonAt("O‘rnatish", 30, Teal, Color.White);
        remove = ButtonAt("Olib tashlash", 456, Color.FromArgb(228,234,240), Ink);
        install.Click += (s, e) => RunAction(true);
        remove.Click += (s, e) => RunAction(false);
        InputLanguageChanged += (s, e) => UpdateInputGate();
        Activated += (s, e) =>
        {
            // Caps Lock is reseeded from the real toggle state, since it may have changed while
            // another window had focus.
            localKeys.Activate(Control.IsKeyLocked(Keys.Capital));
            RefreshState();
            UpdateInputGate();
            SyncKeyboardIndicators();
        };
        Deactivate += (s, e) =>
        {
            // Clears held keys, because releases that happen in other windows never reach this
            // form and the keys would stay drawn as pressed.
            localKeys.ClearHeld();
            keyboard.ClearPressed();
            SyncKeyboardIndicators();
        };
        // Closing is refused during an operation, so the worker's BeginInvoke still has a live
        // window to post Finish to.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        monitor = new System.Windows.Forms.Timer { Interval = 100 };
        monitor.Tick += (s, e) =>
        {
            // Banner expiry runs before the refresh calls, so UpdateInputGate sees showingResult
            // cleared on the same tick.
            if (showingResult && DateTime.UtcNow >= resultUntil)
            {
                showingResult = false; progress.Visible = false; progressAmount.Visible = false;
                previewLabel.Text = "Sinab ko‘ring"; previewLabel.ForeColor = Muted; previousGate = null;
            }
            ReadProgress();
            RefreshState();
            UpdateInputGate();
        };
        monitor.Start();
        RefreshState();
        UpdateInputGate();
        SyncKeyboardIndicators();
        Shown += (s, e) =>
        {
            UpdateInputGate();
            SyncKeyboardIndicators();
            if (typing.Enabled) typing.Focus();
        };
    }

    private void SyncKeyboardIndicators()
    {
        keyboard.SetModifiers(
            localKeys.CapsOn,
            localKeys.CapsHeld,
            localKeys.Sides);
    }

    private void RefreshState()
    {
        // During an operation or demo, both buttons stay disabled whatever the install state.
        if (busy || preview) { install.Enabled = remove.Enabled = false; return; }
        try
        {
            // Installed under the expected name gives "Qayta sozlash", installed otherwise gives
            // "Yangilash", and not installed gives "O‘rnatish". Any failure while checking
            // disables both buttons.
            bool installed = SetupProgram.Installed(), hasDisplayName = installed && SetupProgram.InstalledName() == SetupProgram.DisplayName;
            install.Text = hasDisplayName ? "Qayta sozlash" : (installed ? "Yangilash" : "O‘rnatish");
            install.Enabled = true; remove.Enabled = installed;
        }
        catch { install.Enabled = remove.Enabled = false; }
    }

    private void UpdateInputGate()
    {
        if (busy || preview || showingResult) { typing.Visible = typing.Enabled = gate.Visible = false; keyboard.ClearPressed(); previousGate = null; return; }
        PreviewState state;
        // A failed lookup is treated as SwitchLayout, so typing stays blocked.
        try { state = PreviewPolicy.Resolve(SetupProgram.Installed(), PreviewPolicy.CurrentLayout(), false); }
        catch { state = PreviewState.SwitchLayout; }
        if (previousGate == state) return;
        // becameReady is true when the previous state was anything but Ready, null included. Focus
        // moves only then, and only while this window is active, so timer ticks don't keep
        // stealing focus.
        bool becameReady = previousGate != PreviewState.Ready; previousGate = state; bool ready = state == PreviewState.Ready;
        typing.Visible = typing.Enabled = ready; gate.Visible = !ready; keyboard.ClearPressed();
        if (!ready) gate.ShowMessage(PreviewPolicy.Message(state));
        else if (becameReady && ActiveForm == this && typing.CanFocus) typing.Focus();
    }

    private void PrepareInlineProgress()
    {
        showingResult = false;
        progress.BringToFront();
    }

    private void ReadProgress()
    {
        if (operationId == null) return;
        ProgressEntry entry = store.Latest(operationId);
        if (entry == null) return;
        // A negative percent carries an error text, kept in lastError for Finish instead of being
        // shown as progress.
        if (entry.Percent < 0) lastError = entry.Message; else progress.Report(entry.Percent, entry.Message);
    }

    private void Finish(bool adding, bool rename, bool success, bool cancelled, string error)
    {
        // Reading first picks up a final error line written just before exit.
        ReadProgress(); busy = false; UseWaitCursor = false;
        if (success)
        {
            // Exit code 0 counts only if the install state now matches the request. For example, a
            // removal that exits 0 while the layout is still registered becomes a failure.
            try { if (SetupProgram.Installed() != adding) { success = false; error = "Windows qaydini tasdiqlab bo‘lmadi."; } }
            catch (Exception ex) { success = false; error = ex.Message; }
        }
        string message = success ? (rename ? "Klaviatura qayta sozlandi. Windows hisobiga qayta kiring." : (adding ? "Klaviatura o‘rnatildi. Windows hisobiga qayta kiring." : "Klaviatura olib tashlandi. Windows hisobiga qayta kiring.")) :
            (cancelled ? "Administrator ruxsati bekor qilindi." : (lastError ?? error ?? "Amal bajarilmadi."));
        try { SetupProgram.Log(message); } catch { }
        // A success banner stays 3.5 seconds, a failure banner 8 seconds, and the timer clears it
        // afterwards.
        showingResult = true; resultUntil = DateTime.UtcNow.AddSeconds(success ? 3.5 : 8.0);
        progress.Complete(success, cancelled, message);
        if (operationId != null) { store.Delete(operationId); operationId = null; }
        RefreshState(); UpdateInputGate();
    }

    private void RunAction(bool adding)
    {
        // rename means installing over an existing layout; it selects the update wording here and
        // in Finish.
        bool rename = adding && SetupProgram.Installed();
        string question = adding ? (rename ? "Klaviatura yangilansinmi?" : "Klaviatura o‘rnatilsinmi?") : "Klaviatura olib tashlansinmi?\nAvval English klaviaturasiga o‘ting.";
        if (MessageBox.Show(this, question, "Yangi Özbek Alifbosi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { operationId = store.Create(); }
        catch (Exception ex)
        {
            // The pipe couldn't be created, so the failure is shown for 8 seconds without starting
            // a process or setting busy.
            PrepareInlineProgress(); showingResult = true; resultUntil = DateTime.UtcNow.AddSeconds(8.0);
            progress.Begin("Amal bajarilmadi", ex.Message); progress.Complete(false, false, ex.Message);
            UpdateInputGate(); return;
        }
        busy = true; UseWaitCursor = true; lastError = null; PrepareInlineProgress();
        progress.Begin(rename ? "Klaviatura yangilanmoqda" : (adding ? "Klaviatura o‘rnatilmoqda" : "Klaviatura olib tashlanmoqda"),
            "Windows administrator tasdig‘i kutilmoqda…");
        RefreshState(); UpdateInputGate();
        // The ID is copied so the worker keeps this operation's ID even after Finish clears
        // operationId.
        string job = operationId;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // Shell execute with the runas verb asks Windows for elevation. The arguments pass
                // the mode, the current user's SID and the pipe ID.
                ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath,
                    (adding ? "--install " : "--uninstall ") + WindowsIdentity.GetCurrent().User.Value + " " + job)
                { UseShellExecute = true, Verb = "runas" };
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    int code = process.ExitCode;
                    // Gives the reader up to a second to drain the last lines before Finish reads
                    // the store.
                    store.WaitForEnd(job);
                    BeginInvoke(new Action(() => Finish(adding, rename, code == 0, false, null)));
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error 1223 is reported as a cancelled approval rather than a failure.
                BeginInvoke(new Action(() => Finish(adding, rename, false, ex.NativeErrorCode == 1223, ex.Message)));
            }
            catch (Exception ex)
            { BeginInvoke(new Action(() => Finish(adding, rename, false, false, ex.Message))); }
        });
    }

    /// <summary>
    /// Demo mode: it must be called before the window is shown, because it hooks Shown. preview
    /// stays set, which keeps the buttons and typing disabled.
    /// </summary>
    internal void ShowProgressPreview()
    {
        preview = true; Text += " · Ko‘rinish sinovi";
        Shown += delegate
        {
            PrepareInlineProgress();
            progress.Begin("Animatsiya ko‘rinishi", "Bu faqat interfeys ko‘rinishining sinovi.");
            progress.Report(68, "Til sozlamalariga qo‘shish bosqichi — namuna.");
            RefreshState(); UpdateInputGate();
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the store closes every pipe still open.
        if (disposing) { keyObserver.Dispose(); monitor.Dispose(); store.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Placeholder control that paints a centered, word-wrapped message inside a one-pixel border,
/// double-buffered to avoid flicker.
/// </summary>
internal sealed class PreviewGate : Control
{
    private readonly Font messageFont = new Font("Segoe UI", 10);
    private string message = "";

    internal PreviewGate()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        TabStop = false;
        BackColor = Color.White;
    }

    internal void ShowMessage(string text)
    {
        // An unchanged text skips the repaint. AccessibleName mirrors the text so assistive tools
        // read the same message.
        if (message == text) return;
        message = text;
        AccessibleName = text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen border = new Pen(Color.FromArgb(209, 220, 228)))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // The text area is inset 16 px on each side and 5 px top and bottom.
        TextRenderer.DrawText(e.Graphics, message, messageFont,
            new Rectangle(16, 5, Width - 32, Height - 10), SetupWindow.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) messageFont.Dispose();
        base.Dispose(disposing);
    }
}
