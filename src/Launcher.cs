/*
 * Runs the update engine and presents it in a frameless, hand-drawn window whose whole layout is
 * fixed in 1120 x 640 design pixels and multiplied by one factor, S. The constructor sets S,
 * subscribes to the engine's Status, Progress and Fetched callbacks, and pre-renders the static
 * scene into `back` and the release notes into `notes`. When the form is first shown, Start calls
 * eng.Run on a background thread. Each callback and the final Finished call are posted back to the
 * UI thread through Ui. Each paint copies `back`, copies the visible slice of `notes`, then draws
 * the live parts in design pixels and rebuilds `spots`, the map of clickable areas that the mouse
 * handlers look up after converting device points back to design pixels. A 33 ms timer invalidates
 * only the regions that animate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

// The frameless window. Everything here is hand-drawn and scales from one place.
class Launcher : Form
{
    /// <summary>
    /// Native calls: OnMouseDown uses ReleaseCapture and SendMessage, and OnHandleCreated uses
    /// DwmSetWindowAttribute, whose call is wrapped in try so any failure is swallowed.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    // The one arrangement every size is cut from. 1120 x 640.
    const int W = 1120, H = 640;
    /// <summary>
    /// These rectangles are in design pixels and are never scaled in place; Dev converts one to
    /// device pixels when needed. For example, CloseBox at S = 1.5 covers device pixels 1596,33 to
    /// 1647,78.
    /// </summary>
    static readonly Rectangle MinBox = new Rectangle(1026, 22, 34, 30);
    static readonly Rectangle CloseBox = new Rectangle(1064, 22, 34, 30);
    /// <summary>
    /// NewsBox is the framed panel, and the mouse wheel only scrolls while the pointer is inside
    /// it.
    /// </summary>
    static readonly Rectangle NewsBox = new Rectangle(48, 184, 640, 274);
    /// <summary>
    /// NewsText is the viewport inside NewsBox: its width is the wrapping width RenderNotes lays
    /// text out to, and its height is what MaxScroll subtracts from the rendered notes height.
    /// </summary>
    static readonly Rectangle NewsText = new Rectangle(76, 206, 590, 232);
    static readonly Rectangle ListBox = new Rectangle(724, 112, 348, 346);
    /// <summary>
    /// The progress track is 744 x 6 design pixels; NeonBar draws the track, fill and glow relative
    /// to it, and DrawFoot aligns the state label and messages on its left edge.
    /// </summary>
    static readonly Rectangle Bar = new Rectangle(48, 534, 744, 6);
    /// <summary>
    /// PlayBox is the hit area and frame of the play button; the idle animation timer also
    /// invalidates an inflated copy of it.
    /// </summary>
    static readonly Rectangle PlayBox = new Rectangle(840, 496, 232, 80);
    // The whole foot.
    static readonly Rectangle Foot = new Rectangle(0, 474, W, 166);

    /// <summary>
    /// eng, args and the screenshot paths are fixed for the form's lifetime; the engine is shared
    /// with the worker thread that Start launches.
    /// </summary>
    readonly Engine eng;
    readonly string[] args;
    /// <summary>
    /// When non-null, `shot` is a PNG path that Finished captures the window to before closing, and
    /// `shotMid` is captured once when a download passes 40 percent.
    /// </summary>
    readonly string shot, shotMid;
    /// <summary>
    /// S is device pixels per design pixel, fixed in the constructor; `back`, `notes` and the note
    /// fonts are all rendered at this factor, so they would have to be rebuilt for any other value.
    /// </summary>
    readonly float S;
    /// <summary>
    /// These fonts are sized in design units and are only drawn under ScaleTransform(S, S), so they
    /// grow with the transform rather than with S directly.
    /// </summary>
    readonly Font fTitle, fLabel, fState, fCard, fSmall, fMsg, fPct, fPlay, fFoot;

    /// <summary>
    /// Built once by Compose at the client size set in the constructor, and copied unscaled at 0,0
    /// on every paint.
    /// </summary>
    Bitmap back;                 // the whole static scene
    Bitmap notes;                // the notes only: they scroll, so they stay apart
    /// <summary>
    /// views and hist are parallel: ShowNews builds views[i] from hist[i], and DrawHeadline and
    /// DrawList index both lists with the same index.
    /// </summary>
    List<NoteView> views = new List<NoteView>();
    List<Note> hist = new List<Note>();
    /// <summary>
    /// Each link pairs a label (Key, shown upper-cased in the top bar) with the target passed to
    /// Open (Value).
    /// </summary>
    List<KeyValuePair<string, string>> links = new List<KeyValuePair<string, string>>();
    bool online;
    /// <summary>
    /// The right edge of the wordmark in design pixels, written by Wordmark during Compose and read
    /// by DrawTop to place the first link clear of it.
    /// </summary>
    float markRight = 300f;
    string big = "Looking for updates...";
    string small = "";
    /// <summary>
    /// The foot's upper-case phase label, derived from `big` by StateOf or set directly by Start
    /// and Finished.
    /// </summary>
    string state = "CONNECTING";
    /// <summary>
    /// Spot ids under the pointer and under the last left press; a click fires only when the
    /// release lands on the same id that was pressed.
    /// </summary>
    string hot, pressed;
    /// <summary>
    /// Progress counts from the engine; total = 0 means there is no count, which makes DrawFoot
    /// show no percentage and choose an indeterminate or fixed bar instead.
    /// </summary>
    long done, total;
    bool busy, failed, playable;
    /// <summary>
    /// -1 means no failure; DrawTop compares it with Codes.Offline to colour and word the
    /// connection label.
    /// </summary>
    int failCode = -1;
    int selected = 0;   // which item the big column shows
    /// <summary>
    /// Kept between 0 and MaxScroll() by OnMouseWheel, and reset to 0 whenever the notes are
    /// re-rendered.
    /// </summary>
    int scroll;         // how far the notes are scrolled, in design pixels
    /// <summary>
    /// Cleared and refilled during every paint, so hit testing always matches what was last drawn;
    /// an area that is not drawn cannot be clicked.
    /// </summary>
    readonly Dictionary<string, RectangleF> spots = new Dictionary<string, RectangleF>();
    /// <summary>
    /// Pairs of (time, done) covering roughly the last four seconds, used by OnProgress to compute
    /// the download rate.
    /// </summary>
    readonly Queue<KeyValuePair<DateTime, long>> samples = new Queue<KeyValuePair<DateTime, long>>();
    /// <summary>
    /// Supplies the animation time in seconds for pulses and sweeps, independent of how often the
    /// timer actually ticks.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Time of the last progress-driven repaint, used to throttle foot repaints to about one every
    /// 60 ms.
    /// </summary>
    DateTime lastPaint = DateTime.MinValue;

    public Launcher(Engine e, string[] a, string shotFile, string shotMidFile, float scale)
    {
        fTitle = Look.Sans(34f, "SemiBold");
        fLabel = Look.Sans(12f, "SemiBold");
        fState = Look.Sans(13f, "SemiBold");
        fCard = Look.Sans(14.5f, "SemiLight");
        fSmall = Look.Sans(13f, "SemiLight");
        fMsg = Look.Sans(17f, "");
        fPct = Look.Sans(36f, "Light");
        fPlay = Look.Sans(27f, "Bold");
        fFoot = Look.Sans(11.5f, "SemiBold");
        eng = e; args = a; shot = shotFile; shotMid = shotMidFile;
        Text = Program.Name;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;  // we do the scaling ourselves.
        DoubleBuffered = true;
        KeyPreview = true;
        BackColor = Color.FromArgb(7, 9, 15);

        // An explicit positive scale wins; otherwise PickScale decides. For example, S = 1.25
        // gives a 1400 x 800 client area.
        S = scale > 0 ? scale : PickScale();
        ClientSize = new Size((int)Math.Round(W * S), (int)Math.Round(H * S));
        // Any failure to read the executable's icon just leaves the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // The engine calls these delegates from its worker thread, so each body is only posted
        // through Ui and runs later on the UI thread.
        eng.Status = (b, s) => Ui(() =>
        {
            // Only the time left is measured from here. How much there is left is
            // the server's own size, taken at face value.
            if (StateOf(b) != state) samples.Clear();
            big = b; small = s;
            state = StateOf(b);
            InvalidateL(Foot);
        });
        // Progress is posted for every report, and OnProgress itself throttles the repaints.
        eng.Progress = (d, t) => Ui(() => OnProgress(d, t));
        // Fetched fires when release data arrives, so the notes and links can be shown before the
        // run ends.
        eng.Fetched = () => Ui(ShowNews);

        // Rendering these is real work, so they happen once rather than every frame.
        back = Compose();
        RenderNotes();
        // A window that is not shown cannot be captured, and BeginInvoke is not
        // dispatched until the message loop runs.
        Shown += (_, _2) => Start(false);
    }

    /// <summary>
    /// WinForms reads these parameters when it creates the window handle, so the added style bits
    /// only take effect then.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get { CreateParams c = base.CreateParams; c.ClassStyle |= 0x20000; c.Style |= 0x20000; return c; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base creates the handle, because the attribute is set on that handle; the
        // result code and any exception are both ignored, and the window works the same without
        // it.
        try { int round = 2; DwmSetWindowAttribute(Handle, 33, ref round, 4); } catch { }
    }

    // Pick a size the screen actually has room for, at a factor Windows handles well.
    static float PickScale()
    {
        float dpi = 96;
        try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX; } catch { }
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        float fit = Math.Min(wa.Width * 0.94f / W, wa.Height * 0.94f / H);
        return Math.Max(0.6f, Math.Min(dpi / 96f, fit));
    }

    /// <summary>
    /// Posts m asynchronously to the UI thread. Calls are dropped while there is no handle or after
    /// disposal, and the catch covers the handle going away between that check and BeginInvoke.
    /// </summary>
    void Ui(MethodInvoker m)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); }
        catch (InvalidOperationException) { }
    }

    // ---- geometry ---------------------------------------------------------

    // Device pixels to hold a design-pixel rectangle exactly, so it renders the
    // same at every size.
    Rectangle Dev(RectangleF r)
    {
        // Left and top are floored and right and bottom ceiled, so the result covers every device
        // pixel the shape touches. For example, NewsText at S = 1.25 becomes 95,257 to 833,548.
        return Rectangle.FromLTRB((int)Math.Floor(r.Left * S), (int)Math.Floor(r.Top * S),
                                  (int)Math.Ceiling(r.Right * S), (int)Math.Ceiling(r.Bottom * S));
    }

    // Repaint the part of the drawn image that a rectangle sits on, and a touch of
    // round it, so a glow is redrawn too.
    void InvalidateL(RectangleF r)
    {
        // Three device pixels of margin catch anti-aliased edges and glows that spill just past
        // the nominal rectangle.
        Rectangle d = Dev(r); d.Inflate(3, 3);
        Invalidate(d);
    }

    /// <summary>
    /// The inverse of Dev for points, used by every mouse handler so hit testing works in the same
    /// units that spots are stored in.
    /// </summary>
    PointF L(Point p) { return new PointF(p.X / S, p.Y / S); }   // device -> design pixels

    // ---- actions ----------------------------------------------------------

    static string StateOf(string big)
    {
        // The engine's status text is matched by prefix in this order, and anything unrecognised,
        // including the initial "Looking for updates...", reads as CONNECTING.
        if (big.StartsWith("Checking")) return "CHECKING FILES";
        if (big.StartsWith("Downloading")) return "DOWNLOADING";
        if (big.StartsWith("Installing")) return "INSTALLING";
        if (big.StartsWith("Updating the launcher")) return "UPDATING LAUNCHER";
        return "CONNECTING";
    }

    /// <summary>
    /// Called with repair = true from the left foot button when the last run did not fail, and
    /// false for the first run or a retry after a failure.
    /// </summary>
    void Start(bool repair)
    {
        // Resetting busy first disables Play and the left button through Live before the worker
        // starts, so a second run cannot be launched from the UI meanwhile.
        busy = true; failed = false; playable = false; failCode = -1;
        big = repair ? "Checking all game files..." : "Looking for updates...";
        small = "";
        state = repair ? "CHECKING FILES" : "CONNECTING";
        done = total = 0; samples.Clear(); Invalidate();

        // IsBackground keeps this thread from holding the process open after the window closes.
        new Thread(() =>
        {
            string newExe = null;
            UpdateFail fail = null;
            // Every outcome is reduced to newExe, fail, or neither. Any exception that is not an
            // UpdateFail is wrapped as Codes.Other, so Finished always receives a message it can
            // display.
            try { newExe = eng.Run(repair); }
            catch (UpdateFail f) { fail = f; eng.Log("problem: " + f.Message + " " + f.Detail); }
            catch (Exception ex)
            { eng.Log("error: " + ex); fail = new UpdateFail(Codes.Other, "Something went wrong.", ex.Message + " Press Try again."); }
            // Posted through Ui, so if the form has been disposed by then the result is silently
            // dropped.
            Ui(() => Finished(newExe, fail));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs on the UI thread after each engine run and turns its result into the foot text, the
    /// state label, the bar and whether Play is available.
    /// </summary>
    void Finished(string newExe, UpdateFail fail)
    {
        busy = false;
        if (newExe != null)
        {
            // A non-null newExe means the engine produced a replacement launcher. If SelfSwap
            // returns non-null, this window closes; otherwise the run is reported as a failure.
            if (Program.SelfSwap(newExe, args, eng) != null) { Close(); return; }
            fail = new UpdateFail(Codes.Other, "Could not update the launcher.", "Press Try again.");
        }
        if (fail == null)
        {
            big = "Your game is up to date.";
            small = "Version " + eng.Installed + ". Press Play to start.";
            state = "READY";
        }
        else
        {
            failed = true; failCode = fail.Code; big = fail.Message; small = fail.Detail;
            // Offline and GameOpen get their own labels; every other failure code shows STOPPED.
            state = fail.Code == Codes.Offline ? "OFFLINE" : fail.Code == Codes.GameOpen ? "GAME IS RUNNING" : "STOPPED";
        }
        ShowNews();  // .Rel is set by now, and the server may have what it lacked.
        // This must follow ShowNews, which sets online from whether a release is present; an
        // offline failure overrides that, even when release data from earlier is still held.
        if (fail != null && fail.Code == Codes.Offline) online = false;
        total = 0;  // an empty bar, not a frozen one, while nothing is running
        // Play needs the game executable on disk and is withheld only for the GameOpen failure, so
        // other failures still allow an installed game to be started.
        playable = File.Exists(Path.Combine(eng.Game, "L2Tallelio.exe"))
                   && (fail == null || fail.Code != Codes.GameOpen);
        Invalidate();
        // With a screenshot path set, the finished state is captured and the window then closes.
        if (shot != null) SaveShot(shot, true);
    }

    void SaveShot(string file, bool close)
    {
        // The 400 ms delay lets queued repaints land before the capture; the timer stops on its
        // first tick, so exactly one image is saved.
        Timer t = new Timer { Interval = 400 };
        t.Tick += (_, _2) =>
        {
            t.Stop();
            using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // DrawToBitmap renders through the form's own painting, so the PNG holds the same
                // hand-drawn scene at device resolution.
                DrawToBitmap(bmp, ClientRectangle);
                bmp.Save(file, ImageFormat.Png);
            }
            if (close) Close();
        };
        t.Start();
    }

    /// <summary>
    /// Launches the game with the game folder as its working directory and closes the launcher; on
    /// failure the message is shown in the foot and `failed` turns the accent red and the left
    /// button into TRY AGAIN.
    /// </summary>
    void Play()
    {
        try
        {
            string exe = Path.Combine(eng.Game, "L2Tallelio.exe");
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = eng.Game, UseShellExecute = true });
            eng.Log("play");
            Close();
        }
        catch (Exception ex)
        {
            big = "Could not start the game.";
            small = ex.Message;
            failed = true;
            Invalidate();
        }
    }

    /// <summary>
    /// Hands a folder, file or link target to the shell; failures are only logged, because these
    /// are secondary actions.
    /// </summary>
    void Open(string what)
    {
        try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
        catch (Exception ex) { eng.Log("open " + what + ": " + ex.Message); }
    }

    void OnProgress(long d, long t)
    {
        done = d; total = t;
        DateTime now = DateTime.UtcNow;
        samples.Enqueue(new KeyValuePair<DateTime, long>(now, d));
        while (samples.Count > 2 && (now - samples.Peek().Key).TotalSeconds > 4) samples.Dequeue();

        if (t > 0 && big.StartsWith("Downloading"))
        {
            KeyValuePair<DateTime, long> s0 = samples.Peek();
            double secs = (now - s0.Key).TotalSeconds;
            // No rate is reported until the window spans more than half a second. Example: a
            // baseline of 10,000,000 bytes 3 s ago and 40,000,000 now gives 10,000,000 B/s, shown
            // as 9.5 MB/s.
            double speed = secs > 0.5 ? (d - s0.Value) / secs : 0;
            // How much there is and how fast it moves. Nothing here is invented:
            // the size comes from the server and the rate from the counter.
            small = Engine.Size(d) + " of " + Engine.Size(t);
            if (speed > 0)
            {
                // Example: with t = 100,000,000 and d = 40,000,000 at that rate, rem = 6 s and the
                // text reads "about 6 s left"; 90 s would round up to "2 min", and 5400 s would
                // show "1.5 h".
                double rem = (t - d) / speed;
                small += "   ·   " + (speed / 1048576).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s"
                       + "   ·   about " + (rem < 60 ? Math.Max(1, (int)rem) + " s"
                                            : rem < 3600 ? ((int)Math.Ceiling(rem / 60)) + " min"
                                            : (rem / 3600).ToString("0.0", CultureInfo.InvariantCulture) + " h")
                       + " left";
            }
            // d * 10 >= t * 4 tests for at least 40 percent without division; midDone makes this a
            // one-time capture.
            if (shotMid != null && !midDone && d * 10 >= t * 4)
            {
                midDone = true;
                Invalidate();   // so the capture shows these numbers
                Update();       // wait for that paint: SaveShot's own timer is queued
                                // behind it and would not run until it returned.
                using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    DrawToBitmap(bmp, ClientRectangle);
                    bmp.Save(shotMid, ImageFormat.Png);
                }
            }
        }
        // Repaints the foot at most about every 60 ms, but always when d reaches t, so the bar's
        // last state is drawn.
        if ((now - lastPaint).TotalMilliseconds > 60 || d >= t) { lastPaint = now; InvalidateL(Foot); }
    }

    /// <summary>
    /// Set once the mid-download screenshot has been taken, so later progress reports skip it.
    /// </summary>
    bool midDone;

    /// <summary>
    /// Rebuilds the notes, the list and the links from eng.Rel, or empties them when there is no
    /// release; a selection past the new count falls back to the latest update.
    /// </summary>
    void ShowNews()
    {
        Release r = eng.Rel;
        views.Clear();
        hist = r != null ? r.History : new List<Note>();
        links = r != null ? r.Links : new List<KeyValuePair<string, string>>();
        online = r != null;
        foreach (Note n in hist) views.Add(new NoteView(n));
        if (selected >= views.Count) selected = 0;
        RenderNotes();
        Invalidate();
    }

    // ---- the big column ---------------------------------------------------

    // The notes are measured here, once, so the column can be scrolled by moving
    // the drawn image instead of reflowing text on every frame.
    void RenderNotes()
    {
        // The previous bitmap is disposed before being replaced, since this runs on every release
        // refresh and every card click.
        if (notes != null) { notes.Dispose(); notes = null; }
        scroll = 0;
        List<KeyValuePair<string, string>> items;
        // With no notes, one bare paragraph explains why: the notes could not be loaded after a
        // failure, are still loading, or the release has none.
        if (views.Count == 0)
        {
            items = new List<KeyValuePair<string, string>>();
            items.Add(new KeyValuePair<string, string>(null,
                eng.Rel == null ? (failed ? "The news could not be loaded." : "Loading the news...") : "No news."));
        }
        else items = views[selected].Items;

        // The bitmap is drawn without a transform, so the wrap width, indent and gaps are
        // multiplied by S here and the fonts are created at 15.5*S and 16*S device units.
        float tw = NewsText.Width * S, ind = 22 * S, gap = 16 * S;
        using (Font body = Look.Sans(15.5f * S, "SemiLight"), head = Look.Sans(16 * S, "SemiBold"))
        using (StringFormat sf = new StringFormat(StringFormat.GenericDefault))
        using (Bitmap tmp = new Bitmap(1, 1))
        using (Graphics m = Graphics.FromImage(tmp))
        {
            m.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            float y = 0;
            List<float[]> rows = new List<float[]>();   // y of title, its height, y of body, height
            foreach (KeyValuePair<string, string> it in items)
            {
                float yt = y;
                // A null Key means a paragraph with no heading, which takes no height.
                float th = it.Key != null ? m.MeasureString(it.Key, head, (int)(tw - ind), sf).Height : 0;
                float yb = y + th + (th > 0 ? 2 * S : 0);
                float bh = m.MeasureString(it.Value, body, (int)(tw - ind), sf).Height;
                rows.Add(new float[] { yt, th, yb, bh });
                // Example at S = 1: a 24-pixel heading and a 60-pixel body put this item's body at
                // y = 26 and the next item at 26 + 60 + 16 = 102.
                y = yb + bh + gap;
            }
            // Width and height are clamped to at least 1, because a Bitmap cannot have a zero
            // dimension.
            notes = new Bitmap(Math.Max(1, (int)tw), Math.Max(1, (int)Math.Ceiling(y)),
                               PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(notes))
            using (SolidBrush ink = new SolidBrush(Look.Ink), soft = new SolidBrush(Look.Soft),
                               neon = new SolidBrush(Look.Neon))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                for (int i = 0; i < items.Count; i++)
                {
                    float[] r = rows[i];
                    // A bullet goes beside every item of an item's points. Only a
                    // bare paragraph is left bare, and then there is nothing to mark.
                    float mid = r[0] + (r[1] > 0 ? r[1] : body.GetHeight(g)) / 2f;
                    if (items.Count > 1 || items[i].Key != null)
                        using (GraphicsPath b = new GraphicsPath())
                        {
                            float qh = 3.6f * S, qx = 6 * S;
                            b.AddPolygon(new PointF[] { new PointF(qx, mid - qh), new PointF(qx + qh, mid),
                                                        new PointF(qx, mid + qh), new PointF(qx - qh, mid) });
                            g.FillPath(neon, b);
                        }
                    // The indent follows the same test as the bullet, so a lone bare paragraph
                    // uses the full width.
                    float ind2 = (items.Count > 1 || items[i].Key != null) ? ind : 0;
                    if (items[i].Key != null)
                        g.DrawString(items[i].Key, head, ink, new RectangleF(ind2, r[0], tw - ind2, r[1] + 4 * S), sf);
                    g.DrawString(items[i].Value, body, soft, new RectangleF(ind2, r[2], tw - ind2, r[3] + 4 * S), sf);
                }
            }
        }
    }

    int MaxScroll()
    {
        // Converts the bitmap height back to design pixels and subtracts the viewport. For
        // example, a 600-pixel bitmap at S = 1.5 is 400 design pixels, giving 400 - 232 = 168.
        return notes == null ? 0 : Math.Max(0, (int)Math.Ceiling(notes.Height / S) - NewsText.Height);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        PointF p = L(e.Location);
        if (NewsBox.Contains((int)p.X, (int)p.Y))
        {
            // A standard 120-unit notch moves 40 design pixels; wheeling up (positive Delta) moves
            // toward the top, and the result is clamped to 0..MaxScroll().
            scroll = Math.Max(0, Math.Min(MaxScroll(), scroll - e.Delta / 3));
            InvalidateL(NewsBox);
        }
        base.OnMouseWheel(e);
    }

    string HitTest(PointF p)
    {
        // Returns the first spot containing the point in dictionary enumeration order, or null
        // over empty space.
        foreach (KeyValuePair<string, RectangleF> k in spots)
            if (k.Value.Contains(p)) return k.Key;
        return null;
    }

    bool Live(string id)
    {
        if (id == null) return false;
        // Play needs an installed, startable game and no run in progress; the left button is
        // blocked only while busy; a null id is never live and every other spot always is.
        if (id == "play") return playable && !busy;
        if (id == "left") return !busy;   // repair to start, try again afterwards
        return true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        string h = HitTest(L(e.Location));
        // Only a change of hovered spot repaints, and a dead spot keeps the default cursor.
        if (h != hot) { hot = h; Cursor = Live(h) ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (hot != null) { hot = null; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        string h = HitTest(L(e.Location));
        // A press on no spot releases mouse capture and sends a message to this window's handle,
        // then returns without recording a press.
        if (h == null) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
        pressed = h; Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        string h = HitTest(L(e.Location));
        string p = pressed; pressed = null;
        Invalidate();
        // `pressed` is cleared on any release, so a click counts only if the left button went down
        // and came up on the same live spot.
        if (e.Button == MouseButtons.Left && h != null && h == p && Live(h)) OnSpot(h);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter follows the same Live("play") rule as clicking the button.
        if (e.KeyCode == Keys.Return && Live("play")) Play();
        base.OnKeyDown(e);
    }

    void OnSpot(string id)
    {
        if (id == "close") { Close(); return; }
        if (id == "min") { WindowState = FormWindowState.Minimized; return; }
        if (id == "play") { Play(); return; }
        // The left button repairs when the last run did not fail, and retries a plain update after
        // a failure, matching the label DrawFoot gives it.
        if (id == "left") { Start(!failed); return; }
        if (id == "folder") { Open(eng.Game); return; }
        if (id == "log") { Open(Path.Combine(eng.StateDir, "updater.log")); return; }
        // Card ids are "card" plus the index DrawList drew them with, so "card3" selects item 3
        // and re-renders the notes, which also resets the scroll.
        if (id.StartsWith("card")) { selected = int.Parse(id.Substring(4)); RenderNotes(); Invalidate(); return; }
        if (id.StartsWith("link"))
        {
            int i = int.Parse(id.Substring(4));
            // The index is checked again because ShowNews may have replaced `links` since the spot
            // was drawn.
            if (i < links.Count) Open(links[i].Value);
        }
    }

    // ---- the picture ------------------------------------------------------

    // The scene with everything that does not move already in it: the background,
    // the veil and its fades, the wordmark with its glow, and the frame of the
    // news column. A frame paints then is one of these copied across, instead of
    // the whole scene being drawn again.
    Bitmap Compose()
    {
        // Everything before ScaleTransform is drawn in device pixels, and the image fills the
        // window like a cover. For example, a 1920 x 1080 image on 1400 x 800 uses f = 0.741,
        // giving 1422 x 800 with 11 pixels cropped from each side.
        int w = ClientSize.Width, h = ClientSize.Height;
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // With no bg.jpg resource the scene falls back to the plain BackColor under the veil.
            using (Stream s = Program.Res("bg.jpg"))
                if (s != null)
                    using (Image img = Image.FromStream(s))
                    {
                        float f = Math.Max((float)w / img.Width, (float)h / img.Height);
                        float iw = img.Width * f, ih = img.Height * f;
                        g.DrawImage(img, new RectangleF((w - iw) / 2, (h - ih) / 2, iw, ih));
                    }

            // From here all drawing uses design pixels, so the fixed layout rectangles can be used
            // as they are.
            g.ScaleTransform(S, S);

            // The veil: dark on the left and centre where the text sits, the scene
            // clearest in the corners.
            using (LinearGradientBrush v = new LinearGradientBrush(
                       new Rectangle(0, 0, W, H), Color.Black, Color.Black, 0f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[]
                {
                    Color.FromArgb(214, 5, 7, 13), Color.FromArgb(150, 5, 7, 13),
                    Color.FromArgb( 70, 5, 7, 13), Color.FromArgb(160, 5, 7, 13),
                    Color.FromArgb(205, 5, 7, 13),
                };
                // The alpha runs 214 to 150 to 70 across the left and centre, then rises again to
                // 205 at the right edge.
                cb.Positions = new[] { 0f, 0.42f, 0.6f, 0.7f, 1f };
                v.InterpolationColors = cb;
                g.FillRectangle(v, 0, 0, W, H);
            }
            using (LinearGradientBrush t = new LinearGradientBrush(
                       new Rectangle(0, 0, W, 150), Color.FromArgb(200, 4, 6, 11), Color.FromArgb(0, 4, 6, 11), 90f))
                g.FillRectangle(t, 0, 0, W, 150);
            using (LinearGradientBrush b = new LinearGradientBrush(
                       new Rectangle(0, 370, W, 270), Color.Black, Color.Black, 90f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(0, 5, 7, 12), Color.FromArgb(236, 5, 7, 12), Color.FromArgb(250, 5, 7, 12) };
                cb.Positions = new[] { 0f, 0.4f, 1f };
                b.InterpolationColors = cb;
                g.FillRectangle(b, 0, 371, W, 269);
            }

            // The ruling above the action, and its frames.
            using (LinearGradientBrush l = new LinearGradientBrush(
                       new Rectangle(0, Foot.Y, W, 1), Color.Black, Color.Black, 0f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(0, Look.Neon), Color.FromArgb(70, Look.Neon),
                                    Color.FromArgb(70, Look.Gold), Color.FromArgb(0, Look.Gold) };
                cb.Positions = new[] { 0f, 0.3f, 0.7f, 1f };
                l.InterpolationColors = cb;
                g.FillRectangle(l, 0, Foot.Y, W, 1);
            }
            // The news panel's fill, edge and top highlight do not move, so they are baked in, and
            // the scrolling notes are later copied on top.
            Look.Fill(g, NewsBox, 12, Color.FromArgb(150, 9, 12, 21));
            Look.Edge(g, NewsBox, 12, Color.FromArgb(30, 255, 255, 255));
            using (LinearGradientBrush l = new LinearGradientBrush(
                       new RectangleF(NewsBox.X, NewsBox.Y, NewsBox.Width, 1), Color.Black, Color.Black, 0f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                cb.Positions = new[] { 0f, 0.5f, 1f };
                l.InterpolationColors = cb;
                g.FillRectangle(l, NewsBox.X + 12, NewsBox.Y, NewsBox.Width - 24, 1);
            }

            // Drawn last so its glow and shadow sit over the veil; this call also sets markRight.
            Wordmark(g);
        }
        return bmp;
    }

    // ---- top bar ----------------------------------------------------------

    void Wordmark(Graphics g)
    {
        string word = Program.Name.ToUpperInvariant();
        FontFamily fam = Look.Title();
        using (GraphicsPath path = new GraphicsPath())
        using (Font font = new Font(fam, 46, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            // like Spaced(), but the path has to accumulate.
            float x = 46, baseY = 16;
            // Each character is added at its own x and advanced by its measured width plus 5
            // pixels, which gives letter spacing that a single AddString call would not.
            foreach (char ch in word)
            {
                string st = ch.ToString();
                path.AddString(st, fam, (int)FontStyle.Regular, 46, new PointF(x, baseY), StringFormat.GenericTypographic);
                x += g.MeasureString(st, font, PointF.Empty, StringFormat.GenericTypographic).Width + 5f;
            }
            RectangleF bounds = path.GetBounds();
            // DrawTop reads this width to start the links clear of the wordmark.
            markRight = bounds.Right;

            // a glow behind it, for contrast over the brightest part of the scene;
            // it follows the shape of the word rather than a rectangle.
            Look.Glow(g, RectangleF.Inflate(bounds, 22, 22), 9, gg =>
            {
                using (SolidBrush glow = new SolidBrush(Color.FromArgb(150, Look.Ember)))
                    gg.FillPath(glow, path);
            });
            using (Matrix shadow = new Matrix())
            using (GraphicsPath s = (GraphicsPath)path.Clone())
            {
                // A copy of the path shifted 2 pixels down is drawn first as a shadow under the
                // gradient fill.
                shadow.Translate(0, 2);
                s.Transform(shadow);
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                    g.FillPath(sb, s);
            }
            using (LinearGradientBrush lg = new LinearGradientBrush(
                       new RectangleF(bounds.X, bounds.Y - 1, bounds.Width, bounds.Height + 2),
                       Color.FromArgb(255, 244, 214), Look.Ember, 90f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(255, 248, 226), Look.Gold, Look.Ember };
                cb.Positions = new[] { 0f, 0.45f, 1f };
                lg.InterpolationColors = cb;
                g.FillPath(lg, path);
            }
            using (SolidBrush tagBrush = new SolidBrush(Color.FromArgb(200, Look.Soft)))
                Look.Spaced(g, "RISE OF DAWN   ·   LINEAGE II", fFoot, tagBrush, 49,
                            bounds.Bottom + 9, 3.4f);
        }
    }

    // ---- frame ------------------------------------------------------------

    // The scene is drawn once, into `back`, and every frame copies it across:
    // nothing that never changes is repainted.
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The bitmap was built at device resolution, so it is copied unscaled before any transform
        // is applied.
        g.DrawImageUnscaled(back, 0, 0);

        // The notes scroll, so they cannot come out of `back`.
        if (notes != null)
        {
            Rectangle at = Dev(NewsText);
            // off is the scroll converted to device pixels; h stops at whichever ends first, the
            // viewport or the bitmap. For example, at S = 1 with scroll 100 and a 300-pixel
            // bitmap, h = min(232, 200) = 200.
            int off = (int)Math.Round(scroll * S);
            int h = Math.Min(at.Height, notes.Height - off);
            if (h > 0)
                g.DrawImage(notes, new Rectangle(at.X, at.Y, notes.Width, h),
                            new Rectangle(0, off, notes.Width, h), GraphicsUnit.Pixel);
        }

        // From here everything is drawn in design pixels.
        g.ScaleTransform(S, S);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Each Draw method below re-registers its clickable areas, so spots is emptied first.
        spots.Clear();

        DrawTop(g);
        DrawHeadline(g);
        DrawList(g);
        DrawFoot(g);
    }

    void DrawTop(Graphics g)
    {
        // ---- window buttons
        foreach (string id in new[] { "min", "close" })
        {
            Rectangle r = id == "min" ? MinBox : CloseBox;
            spots[id] = r;
            // The close button gets a reddish hover fill and the minimise button a faint white
            // one.
            if (hot == id) Look.Fill(g, r, 6, id == "close" ? Color.FromArgb(170, 196, 52, 40) : Color.FromArgb(40, 255, 255, 255));
            using (Pen p = new Pen(Color.FromArgb(220, Look.Soft), 1.5f))
            {
                if (id == "min") g.DrawLine(p, r.X + 11, r.Y + 15.5f, r.Right - 11, r.Y + 15.5f);
                else { g.DrawLine(p, r.X + 11.5f, r.Y + 9.5f, r.Right - 11.5f, r.Bottom - 9.5f);
                       g.DrawLine(p, r.Right - 11.5f, r.Y + 9.5f, r.X + 11.5f, r.Bottom - 9.5f); }
            }
        }

        // ---- server status, then the links.
        Color ok = failCode == Codes.Offline ? Look.Bad : (online ? Look.Good : Look.Dim);
        // The top shows connection status, separate from the phase in the foot.
        string connection = failCode == Codes.Offline ? "OFFLINE" : (online ? "ONLINE" : "CONNECTING");
        // Spaced is called with no brush to get the label's width, so the label can be
        // right-aligned 22 pixels short of the minimise button.
        float sw = Look.Spaced(g, connection, fLabel, null, 0, 0, 2.6f);
        const float bk = 2.6f;
        float x = MinBox.X - 22 - sw;
        using (SolidBrush b = new SolidBrush(ok)) Look.Spaced(g, connection, fLabel, b, x, 31, bk);
        Look.Glow(g, new RectangleF(x - 22, 31, 12, 12), 3, gg =>
        { using (SolidBrush b = new SolidBrush(ok)) gg.FillEllipse(b, x - 19, 34, 7, 7); });
        using (SolidBrush b = new SolidBrush(ok)) g.FillEllipse(b, x - 18, 35, 5, 5);

        const float gap = 52f;
        // The "UPDATE SERVER" caption is placed to the left of the status dot in the same way,
        // using its own measured width.
        float ux = x - 26 - Look.Spaced(g, "UPDATE SERVER", fLabel, null, 0, 0, bk);
        using (SolidBrush b = new SolidBrush(Look.Faint)) Look.Spaced(g, "UPDATE SERVER", fLabel, b, ux, 31, bk);

        // the links, each with an arrow pointing up and to the right.
        // One per link the release lists, up to five.
        float lx = Math.Max(330f, markRight + 56);
        for (int i = 0; i < links.Count && i < 5; i++)
        {
            string lab = links[i].Key.ToUpperInvariant();
            string id = "link" + i;
            float wLab = Look.Spaced(g, lab, fLabel, null, 0, 0, 2.8f);
            // The hit area extends 10 pixels before the label and covers the arrow after it.
            RectangleF r = new RectangleF(lx - 10, 22, wLab + 34, 30);
            spots[id] = r;
            Color c = hot == id ? Look.Ink : Look.Soft;
            using (SolidBrush b = new SolidBrush(c)) Look.Spaced(g, lab, fLabel, b, lx, 31, 2.8f);
            using (Pen p = new Pen(c, 1.3f))
            {
                float ax = lx + wLab + 8, ay = 32;
                // Three strokes form the arrow: a diagonal and two short arms meeting at its upper
                // right end.
                g.DrawLine(p, ax, ay + 8, ax + 8, ay);
                g.DrawLine(p, ax + 3, ay, ax + 8, ay);
                g.DrawLine(p, ax + 8, ay, ax + 8, ay + 5);
            }
            if (hot == id) using (SolidBrush b = new SolidBrush(Look.Neon))
                    g.FillRectangle(b, lx, 50, wLab, 1.5f);
            lx += wLab + gap;
        }
    }

    // ---- left: the headline and its number --------------------------------

    void DrawHeadline(Graphics g)
    {
        // With no notes there is no headline; otherwise hist and views must have the same count
        // for these index lookups.
        if (views.Count == 0) return;
        Note show = hist[selected];
        // The kicker: whether it is the latest, the version and its day.
        string kick = (selected == 0 ? "LATEST   ·   " : "") + "UPDATE " + show.Version
                      + "   ·   " + Look.Day(show.Date).ToUpperInvariant();
        using (SolidBrush b = new SolidBrush(Look.Neon))
            Look.Spaced(g, kick, fLabel, b, NewsBox.X + 2, 112, 3.2f);
        using (SolidBrush b = new SolidBrush(Look.Ink))
        using (StringFormat sf = Look.OneLine(StringAlignment.Near))
            g.DrawString(views[selected].Title, fTitle, b,
                         new RectangleF(NewsBox.X - 1, 130, NewsBox.Width, 44), sf);

        // How far into the notes the slide is. Silent while everything fits,
        // so a short update does not advertise a scrollbar it does not use.
        int max = MaxScroll();
        if (max > 0)
        {
            int height = NewsText.Height + max;
            // The thumb is the viewport's share of the total height, at least 28. For example, max
            // = 168 gives a height of 400 and a thumb of 232*232/400 = 134.6.
            float thumb = Math.Max(28, NewsText.Height * NewsText.Height / (float)height);
            // thumbY moves linearly from the track top at scroll 0 to where the thumb's bottom
            // meets the track's bottom at scroll = max.
            float thumbY = NewsText.Y + (NewsText.Height - thumb) * scroll / max;
            Look.Fill(g, new RectangleF(NewsBox.Right - 12, NewsText.Y, 3, NewsText.Height), 1.5f,
                      Color.FromArgb(26, 255, 255, 255));
            Look.Fill(g, new RectangleF(NewsBox.Right - 12, thumbY, 3, thumb), 1.5f,
                      Color.FromArgb(170, Look.Neon));
        }
    }

    // ---- right: the updates file ------------------------------------------

    void DrawList(Graphics g)
    {
        if (views.Count > 0)
            using (SolidBrush b = new SolidBrush(Look.Dim))
            {
                Look.Spaced(g, "RECENT UPDATES", fLabel, b, ListBox.X + 2, ListBox.Y, 3.2f);
            }

        using (StringFormat one = Look.OneLine(StringAlignment.Near))
        using (StringFormat right = Look.OneLine(StringAlignment.Far))
        {
            // At most five cards are shown, one every 64 design pixels, each 56 tall, leaving an
            // 8-pixel gap.
            for (int i = 0; i < Math.Min(5, views.Count); i++)
            {
                Note n = hist[i];
                RectangleF r = new RectangleF(ListBox.X, ListBox.Y + 28 + i * 64, ListBox.Width, 56);
                string id = "card" + i;
                spots[id] = r;
                bool open = i == selected;
                // The open card is lightest, a hovered one a little lighter than the rest.
                Look.Fill(g, r, 9, open ? Color.FromArgb(175, 18, 26, 40)
                                        : hot == id ? Color.FromArgb(160, 14, 19, 30)
                                        : Color.FromArgb(140, 9, 12, 20));
                Look.Edge(g, r, 9, open ? Color.FromArgb(90, Look.Neon)
                                        : Color.FromArgb(hot == id ? 46 : 24, 255, 255, 255));
                if (open)
                {
                    // the neon rule always belongs to the left side of the open box.
                    RectangleF acc = new RectangleF(r.X + 1, r.Y + 12, 3, r.Height - 24);
                    Look.Glow(g, RectangleF.Inflate(acc, 8, 8), 3, gg => Look.Fill(gg, acc, 1.5f, Look.Neon));
                    Look.Fill(g, acc, 1.5f, Look.Neon);
                }

                float tx = r.X + 18;
                float w1;
                using (SolidBrush b = new SolidBrush(open ? Look.Ink : Look.Soft))
                    w1 = Look.Spaced(g, "UPDATE " + n.Version, fLabel, b, tx, r.Y + 11, 2.4f);

                // How this update stands against the installed version, beside
                // the version number.
                string tag = eng.Installed == 0 ? null
                         : n.Version == eng.Installed ? "INSTALLED"
                         : n.Version > eng.Installed ? "NEW" : null;
                if (tag != null)
                {
                    Color tagColor = tag == "NEW" ? Look.Gold : Look.Good;
                    float pw = Look.Spaced(g, tag, fFoot, null, 0, 0, 1.6f);
                    RectangleF pill = new RectangleF(w1 + 10, r.Y + 9, pw + 12, 17);
                    Look.Fill(g, pill, 4, Color.FromArgb(34, tagColor));
                    using (SolidBrush b = new SolidBrush(tagColor))
                        Look.Spaced(g, tag, fFoot, b, pill.X + 6, pill.Y + 3, 1.6f);
                }

                using (SolidBrush b = new SolidBrush(Look.Dim))
                    g.DrawString(Look.Day(n.Date), fSmall, b,
                                 new RectangleF(r.X, r.Y + 11, r.Width - 16, 18), right);

                using (SolidBrush b = new SolidBrush(open ? Look.Soft : Look.Dim))
                    g.DrawString(views[i].Preview, fCard, b,
                                 new RectangleF(tx, r.Y + 31, r.Width - 34, 20), one);
            }
        }
    }

    // ---- bottom of the window ---------------------------------------------

    void DrawFoot(Graphics g)
    {
        float t = clock.ElapsedMilliseconds / 1000f;
        Color accent = failed ? Look.Bad : Look.Neon;

        // One block: the state and the percentage share a baseline, so the number
        // reads as the state's answer. The bar sits underneath, ending in the mark.
        float wState = Look.Spaced(g, state, fState, null, 0, 0, 5.5f);
        Look.Glow(g, new RectangleF(Bar.X - 6, 494, wState + 12, 24), 4,
                  gg => { using (SolidBrush b = new SolidBrush(Color.FromArgb(200, accent)))
                              Look.Spaced(gg, state, fState, b, Bar.X, 500, 5.5f); });
        using (SolidBrush b = new SolidBrush(Color.FromArgb(failed ? 255 : 245, Lerp(accent, Color.White, 0.25f))))
            Look.Spaced(g, state, fState, b, Bar.X, 500, 5.5f);

        // frac is done/total capped at 1 while there is a count; without one, -1 asks NeonBar for
        // an indeterminate sweep while busy, 0 gives an empty bar after a failure, and 1 a full
        // bar when idle.
        double frac = total > 0 ? Math.Min(1, (double)done / total) : (busy ? -1 : (failed ? 0 : 1));
        // A download gets a number. Other work has no count, so there is no number
        // to show rather than a false one.
        if (busy && total > 0)
        {
            // The value is floored, so 99.9 percent reads 99% until the count is really complete.
            string pct = ((int)Math.Floor(frac * 100)).ToString(CultureInfo.InvariantCulture) + "%";
            using (StringFormat far = Look.OneLine(StringAlignment.Far))
            {
                RectangleF r = new RectangleF(Bar.Right - 200, 482, 200, 44);
                Look.Glow(g, RectangleF.Inflate(r, 10, 6), 5,
                          gg => { using (SolidBrush b = new SolidBrush(Color.FromArgb(170, Look.Neon)))
                                      gg.DrawString(pct, fPct, b, r, far); });
                using (SolidBrush b = new SolidBrush(Lerp(Look.Neon, Color.White, 0.55f)))
                    g.DrawString(pct, fPct, b, r, far);
            }
        }

        NeonBar(g, frac, t, accent);

        using (SolidBrush b = new SolidBrush(failed ? Look.Bad : Look.Ink))
        using (StringFormat one = Look.OneLine(StringAlignment.Near))
            g.DrawString(big, fMsg, b, new RectangleF(Bar.X, 552, Bar.Width, 24), one);
        using (SolidBrush b = new SolidBrush(Look.Dim))
        using (StringFormat one = Look.OneLine(StringAlignment.Near))
            g.DrawString(small, fSmall, b, new RectangleF(Bar.X, 577, Bar.Width, 20), one);

        // quiet utilities, drawn left to right
        float gx = Bar.X;   // packed together, each with its own room
        string[] items = { "left", "folder", "log" };
        for (int i = 0; i < items.Length; i++)
        {
            string id = items[i];
            // The left button's label follows `failed`, matching OnSpot, which retries after a
            // failure and repairs otherwise.
            string label = id == "left" ? (failed ? "TRY AGAIN" : "REPAIR GAME")
                         : (id == "folder" ? "GAME FOLDER" : "LOG FILE");
            float w = Look.Spaced(g, label, fFoot, null, 0, 0, 2.4f);
            // Hit areas are padded 8 pixels each side, and each button starts 34 pixels after the
            // previous label.
            RectangleF r = new RectangleF(gx - 8, 603, w + 16, 24);
            spots[id] = r;
            bool live = Live(id);
            // Dead buttons are greyed, hover shows the ink colour, and TRY AGAIN is gold so a
            // failure points at the way out.
            Color c = !live ? Color.FromArgb(70, Look.Faint)
                    : hot == id ? Look.Ink : (id == "left" && failed ? Look.Gold : Look.Dim);
            if (live && hot == id) Look.Fill(g, r, 5, Color.FromArgb(28, 255, 255, 255));
            using (SolidBrush b = new SolidBrush(c))
                Look.Spaced(g, label, fFoot, b, gx, 609, 2.4f);
            gx += w + 34f;
        }

        PlayButton(g, t);

        using (SolidBrush b = new SolidBrush(Look.Faint))
        using (StringFormat ctr = Look.OneLine(StringAlignment.Center))
            g.DrawString((eng.Installed > 0 ? "Game version " + eng.Installed + "   ·   " : "")
                          + "Launcher " + eng.MyVersion,
                         fSmall, b, new RectangleF(PlayBox.X - 20, PlayBox.Bottom + 15, PlayBox.Width + 40, 18), ctr);
    }

    static Color Lerp(Color a, Color b, float k)
    {
        // Component-wise mix including alpha: k = 0 gives a and k = 1 gives b, and fractions
        // truncate. For example, R from 40 toward 255 at k = 0.25 gives 93.
        return Color.FromArgb((int)(a.A + (b.A - a.A) * k), (int)(a.R + (b.R - a.R) * k),
                              (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
    }

    // Track, fill, and the mark at its end. frac < 0 is indeterminate.
    void NeonBar(Graphics g, double frac, float t, Color accent)
    {
        RectangleF track = Bar;
        Look.Fill(g, track, 3, Color.FromArgb(40, 255, 255, 255));
        // a faint lit rail under the bar
        Look.Fill(g, new RectangleF(track.X, track.Y + track.Height / 2 - 0.5f, track.Width, 1),
                  0.5f, Color.FromArgb(34, accent));

        RectangleF fill;
        // The 150-pixel segment moves at 420 design pixels per second across track width plus
        // segment, so it enters from the left edge and leaves at the right, repeating about every
        // 2.1 s.
        if (frac < 0)
        {
            // indeterminate: a segment sweeping the track
            float seg = 150;
            float span = track.Width + seg;
            float x = track.X - seg + (t * 420) % span;
            fill = RectangleF.Intersect(track, new RectangleF(x, track.Y, seg, track.Height));
        }
        else fill = new RectangleF(track.X, track.Y, (float)(track.Width * frac), track.Height);
        // A zero or near-zero fill, as after a failure, leaves only the track and rail.
        if (fill.Width < 0.5f) return;

        bool idle = !busy && !failed;
        // The idle full bar is drawn dimmer, so only real work looks lit.
        int bodyAlpha = idle ? 150 : 255;  // at rest it sits back on the rail
        Look.Glow(g, RectangleF.Inflate(fill, 26, 18), 9,
                  gg => Look.Fill(gg, RectangleF.Inflate(fill, 3, 2), 4,
                                  Color.FromArgb(idle ? 70 : 130, accent)));
        Look.Glow(g, RectangleF.Inflate(fill, 10, 8), 3,
                  gg => Look.Fill(gg, fill, 3, Color.FromArgb(idle ? 120 : 210, accent)));
        using (GraphicsPath pth = Look.Round(fill, 3))
        using (LinearGradientBrush lb = new LinearGradientBrush(
                   new RectangleF(fill.X - 1, fill.Y, fill.Width + 2, fill.Height),
                   Color.FromArgb(bodyAlpha, Lerp(accent, Color.Black, 0.15f)),
                   Color.FromArgb(bodyAlpha, Lerp(accent, Color.White, 0.45f)), 0f))
            g.FillPath(lb, pth);
        // core line
        using (SolidBrush w = new SolidBrush(Color.FromArgb(idle ? 110 : 200, 255, 255, 255)))
            g.FillRectangle(w, fill.X + 2, fill.Y + fill.Height / 2 - 0.75f, Math.Max(0, fill.Width - 4), 1.5f);
        // The highlight needs a fill wider than 40 pixels; it repeats every (fill width + 120) /
        // 260 seconds and is clipped to the fill.
        if (busy && frac > 0 && fill.Width > 40)
        {
            // A bright pass along the fill while work runs. It only exists inside
            // the fill, so it cannot leave an edge past either end of the bar.
            float seg = 60;
            float span = fill.Width + seg * 2;
            float sx = fill.X + (t * 260) % span - seg;
            RectangleF trav = RectangleF.Intersect(fill, new RectangleF(sx, fill.Y, seg, fill.Height));
            if (trav.Width > 1)
                using (LinearGradientBrush s = new LinearGradientBrush(
                           new RectangleF(sx - 1, fill.Y, seg + 2, fill.Height),
                           Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(160, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                    cb.Positions = new[] { 0f, 0.5f, 1f };
                    s.InterpolationColors = cb;
                    g.FillRectangle(s, trav);
                }
        }

        // the bright mark at the leading end, only while work is actually happening
        if (busy && frac > 0 && frac < 1)
        {
            float x = fill.Right, y = fill.Y + fill.Height / 2;
            float pulse = 0.75f + 0.25f * (float)Math.Sin(t * 6);
            Look.Glow(g, new RectangleF(x - 26, y - 26, 52, 52), 4, gg =>
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(230 * pulse), accent))) gg.FillEllipse(b, x - 9, y - 9, 18, 18);
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(120 * pulse), accent))) gg.FillRectangle(b, x - 22, y - 1.5f, 44, 3);
            });
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, x - 3, y - 3, 6, 6);
        }
    }

    // The one action, ridged and backlit.
    void PlayButton(Graphics g, float t)
    {
        // The spot is registered even when the button is dead; OnMouseUp and OnKeyDown still check
        // Live before acting.
        RectangleF r = PlayBox;
        spots["play"] = r;
        bool live = Live("play");
        bool hover = live && hot == "play";
        bool press = hover && pressed == "play";

        if (live)
        {
            // The aura pulses between 64 and 100 percent of its base alpha, which is 140, or 190
            // on hover.
            float pulse = 0.82f + 0.18f * (float)Math.Sin(t * 2.2);
            int aura = (int)((hover ? 190 : 140) * pulse);
            Look.Glow(g, RectangleF.Inflate(r, 34, 30), 10,
                      gg => Look.Fill(gg, RectangleF.Inflate(r, 4, 4), 12, Color.FromArgb(aura, Look.Ember)));

            using (GraphicsPath pth = Look.Round(r, 9))
            using (LinearGradientBrush lb = new LinearGradientBrush(r, Color.Black, Color.Black, 90f))
            {
                ColorBlend cb = new ColorBlend();
                // Pressing darkens the gradient by 12 percent and hovering lightens it by 10
                // percent, through Shade.
                float k = press ? -0.12f : (hover ? 0.10f : 0f);
                cb.Colors = new[] { Shade(Color.FromArgb(255, 226, 158), k),
                                    Shade(Look.Gold, k), Shade(Look.Ember, k) };
                cb.Positions = new[] { 0f, 0.42f, 1f };
                lb.InterpolationColors = cb;
                g.FillPath(lb, pth);
            }
            Look.Edge(g, RectangleF.Inflate(r, -1, -1), 8, Color.FromArgb(120, 255, 246, 220));
            using (LinearGradientBrush gloss = new LinearGradientBrush(
                       new RectangleF(r.X, r.Y, r.Width, r.Height / 2), Color.FromArgb(70, 255, 255, 255),
                       Color.FromArgb(0, 255, 255, 255), 90f))
            using (GraphicsPath gp = Look.Round(new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height / 2 - 2), 7))
                g.FillPath(gloss, gp);

            float wp = Look.Spaced(g, "PLAY", fPlay, null, 0, 0, 7);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(46, 26, 8)))
                Look.Spaced(g, "PLAY", fPlay, b, r.X + (r.Width - wp) / 2, r.Y + (r.Height - fPlay.Size) / 2 + 1 + (press ? 1 : 0), 7);
        }
        else
        {
            Look.Fill(g, r, 9, Color.FromArgb(150, 20, 25, 36));
            Look.Edge(g, r, 9, Color.FromArgb(36, 255, 255, 255));
            // A dead button reads UPDATING in a smaller font while a run is in progress, and a dim
            // PLAY otherwise; this font is created and disposed on each paint.
            string label = busy ? "UPDATING" : "PLAY";
            using (Font fb = Look.Sans(busy ? 19 : 27, "Bold"))
            {
                float wp = Look.Spaced(g, label, fb, null, 0, 0, busy ? 4 : 7);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(busy ? 150 : 90, Look.Soft)))
                    Look.Spaced(g, label, fb, b, r.X + (r.Width - wp) / 2, r.Y + (r.Height - fb.Size) / 2 + 1, busy ? 4 : 7);
            }
        }
    }

    static Color Shade(Color c, float k)
    {
        // Positive k mixes toward white and negative k toward black by -k, so k = -0.12 darkens by
        // 12 percent.
        return k >= 0 ? Lerp(c, Color.White, k) : Lerp(c, Color.Black, -k);
    }

    // ---- animation clock --------------------------------------------------

    // Only the regions that actually hold motion are invalidated, so the rest of
    // the window is never repainted by the clock.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 33 ms is about 30 frames a second. The field clock still supplies the animation time.
        Timer timer = new Timer { Interval = 33 };
        // n counts ticks so that the idle button animation can be repainted on every second tick
        // only.
        int n = 0;
        timer.Tick += (_, _2) =>
        {
            n++;
            // While busy, the strip from x = 0 to 832 and y = 478 to 566 is repainted, covering
            // the state label, the percentage and the bar. When idle with Play available, only the
            // button's glow area is repainted, at about 15 frames a second. Otherwise nothing is.
            if (busy) InvalidateL(new RectangleF(0, 478, PlayBox.X - 8, 88));
            else if (playable && n % 2 == 0) InvalidateL(RectangleF.Inflate(PlayBox, 40, 34));
        };
        timer.Start();
    }
}
