/*
 * Runs the uploader as a window plus a tray icon. It signs the user in through Api, lists the
 * clubs returned by the my_clubs call as ClubCard controls, and sends each finished workshop log
 * in LogDir to the chosen club through upload_log. The constructor builds the controls and the
 * tray menu, and SetVisibleCore does the one-time startup on first show. LoadClubs, Choose, the
 * tray menu, the upload button and the one-minute timer all lead into Upload, which the uploading
 * flag keeps to one pass at a time. SetState keeps the status card, window icon and tray tooltip
 * in step, and ShowView rebuilds the control set whenever the login state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// 메인 창 + 트레이 아이콘: 로그인, 클럽 선택, 끝난 워크샵 경기 로그 자동 업로드
class TrayApp : Form
{
    /// <summary>
    /// Per-user registry Run key. A value named RunName there makes Windows launch the exe with
    /// --startup at logon (see Autostart).
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "ow-club-uploader";

    // 오버워치가 워크샵 로그를 쓰는 폴더 (내 문서\Overwatch\Workshop)
    internal static string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Overwatch", "Workshop");

    // State 순서(NoClub, Ok, Busy, Error)대로의 색
    static readonly Color[] Accents = { Theme.Idle, Theme.Ok, Theme.Busy, Theme.Error };

    /// <summary>
    /// True when the app was launched with --startup. It is read only in the first SetVisibleCore,
    /// where it keeps the window hidden.
    /// </summary>
    readonly bool startup;
    readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// One 16x16 dot icon per State, indexed by (int)state in the same order as Accents.
    /// </summary>
    readonly Icon[] dots;
    readonly ToolStripMenuItem autostartItem, logoutItem;
    /// <summary>
    /// A WinForms timer, so it ticks on the UI thread every 60 000 ms and starts an upload pass. It
    /// is started in the first SetVisibleCore.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };

    readonly StatusCard status = new StatusCard();
    readonly OwInput email = new OwInput("이메일 주소");
    readonly OwButton mailButton = new OwButton { Primary = true, Text = "메일로 로그인 링크 받기" };
    readonly OwButton googleButton = new OwButton { Text = "Google 계정으로 로그인" };
    readonly OwButton logoutButton = new OwButton { Text = "로그아웃" };
    readonly OwButton uploadButton = new OwButton { Primary = true, Text = "지금 업로드" };
    /// <summary>
    /// LoadClubs rebuilds this list from scratch and SignOut empties it. ShowView lays the cards
    /// out in list order.
    /// </summary>
    readonly List<ClubCard> cards = new List<ClubCard>();

    /// <summary>
    /// started guards the one-time setup in SetVisibleCore. uploading stops Upload runs from
    /// overlapping, because timer ticks and clicks can arrive while an awaited upload is still in
    /// flight.
    /// </summary>
    bool started, uploading;

    public TrayApp(bool startup)
    {
        this.startup = startup;
        // Theme.K becomes the DPI scale factor that Theme.S applies to every layout number; for
        // example, 144 dpi gives 1.5. It must be set before any S call below.
        using (var g = CreateGraphics()) Theme.K = g.DpiX / 96f;

        Text = "OW 클럽 업로더";
        // Layout is scaled by hand through Theme.S, so WinForms autoscaling is turned off and does
        // not scale a second time.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.BgBottom;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

        dots = Accents.Select(Dot).ToArray();
        mailButton.Click += (s, e) => SignIn("email");
        googleButton.Click += (s, e) => SignIn("google");
        logoutButton.Click += (s, e) => SignOut();
        // Upload returns at once if a pass is already running, so the button, the menu and the
        // timer can all trigger it.
        uploadButton.Click += async (s, e) => await Upload();
        timer.Tick += async (s, e) => await Upload();

        var menu = new ContextMenuStrip { Renderer = new OwMenuRenderer() };
        autostartItem = new ToolStripMenuItem("Windows 시작 시 실행", null, (s, e) => Autostart = !Autostart);
        logoutItem = new ToolStripMenuItem("로그아웃", null, (s, e) => SignOut());
        menu.Items.Add("열기", null, (s, e) => ShowWindow());
        menu.Items.Add("지금 업로드", null, async (s, e) => await Upload());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(autostartItem);
        menu.Items.Add(logoutItem);
        menu.Items.Add("종료", null, (s, e) => Quit());
        // Refreshes the check mark and the logout item each time the menu opens, because the
        // registry or the login state may have changed since the menu was built.
        menu.Opening += (s, e) =>
        {
            autostartItem.Checked = Autostart;
            logoutItem.Visible = Api.LoggedIn;
        };
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s, e) => ShowWindow();

        SignedOut();
        ShowView();
    }

    // 첫 표시(Application.Run) 때 한 번: 트레이, 자동 실행, 클럽/업로드 시작.
    // --startup 이면 창은 숨긴다. 핸들은 생성자의 CreateGraphics 로 이미 있어 Invoke 가 된다.
    protected override void SetVisibleCore(bool value)
    {
        if (!started)
        {
            started = true;
            tray.Visible = true;
            // Autostart is switched on only on the very first run. AutostartInit is saved, so a
            // user who later turns autostart off is not overridden on the next launch.
            if (!Store.AutostartInit)
            {
                Autostart = true;
                Store.AutostartInit = true;
                Store.Save();
            }
            timer.Start();
            // Not awaited. LoadClubs reports its own failures through Fail and then runs an
            // upload.
            if (Api.LoggedIn) _ = LoadClubs();
            if (startup) value = false;
        }
        base.SetVisibleCore(value);
    }

    public void ShowWindow()
    {
        Show();
        // Show does not change WindowState, so a minimized window is restored explicitly before it
        // is activated.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // 창을 닫으면 숨기고 트레이에 남는다
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user becomes a hide. Other reasons, such as Application.Exit from
        // Quit, still close the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    void Quit()
    {
        tray.Visible = false;
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tray.Dispose();
            timer.Dispose();
        }
        base.Dispose(disposing);
    }

    // ── 화면 ──
    // 로그인 여부에 맞는 컨트롤만 창에 두고 위에서부터 배치한다
    void ShowView()
    {
        // m is the scaled 24-unit margin and w the content width. At K=1 that is 420 - 48 = 372
        // pixels.
        int m = Theme.S(24), w = Theme.S(420) - 2 * m;
        SuspendLayout();
        // Controls are removed and added again rather than having Visible toggled, so Controls
        // holds only the current view. Snapshot and the tests rely on this.
        Controls.Clear();
        status.SetBounds(m, Theme.S(84), w, Theme.S(86));
        Controls.Add(status);
        if (Api.LoggedIn)
        {
            logoutButton.SetBounds(m + w - Theme.S(110), Theme.S(188), Theme.S(110), Theme.S(34));
            // Cards start below the logout row and each step down 52 units (44 tall plus an 8
            // gap). With two clubs the upload button lands at 262 + 104 + 6 = 372 units.
            int y = Theme.S(262);
            foreach (var card in cards)
            {
                card.SetBounds(m, y, w, Theme.S(44));
                y += Theme.S(52);
            }
            uploadButton.SetBounds(m, y + Theme.S(6), w, Theme.S(40));
            Controls.Add(logoutButton);
            Controls.AddRange(cards.ToArray());
            Controls.Add(uploadButton);
            // No default button when logged in, so Enter does not start an upload.
            AcceptButton = null;
        }
        else
        {
            email.SetBounds(m, Theme.S(222), w, Theme.S(40));
            mailButton.SetBounds(m, Theme.S(272), w, Theme.S(40));
            googleButton.SetBounds(m, Theme.S(322), w, Theme.S(40));
            Controls.AddRange(new Control[] { email, mailButton, googleButton });
            // Enter in the email box triggers the mail login.
            AcceptButton = mailButton;
        }
        // The window height follows the last control added (the upload button or the Google
        // button) plus the margin.
        ClientSize = new Size(Theme.S(420), Controls[Controls.Count - 1].Bottom + m);
        ResumeLayout();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The gradient covers only the 180-unit header band, and the 90-degree angle runs it from
        // top to bottom. Below the band a flat fill of the bottom colour is drawn.
        var top = new Rectangle(0, 0, ClientSize.Width, Theme.S(180));
        using (var br = new LinearGradientBrush(top, Theme.BgTop, Theme.BgBottom, 90f))
            e.Graphics.FillRectangle(br, top);
        using (var br = new SolidBrush(Theme.BgBottom))
            e.Graphics.FillRectangle(br, 0, top.Bottom, ClientSize.Width, ClientSize.Height - top.Bottom);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // Draws the header and the labels that sit between child controls. The y values here must
        // match the bounds set in ShowView, for example 188 for the email line beside the logout
        // button.
        int m = Theme.S(24), w = ClientSize.Width - 2 * m;
        using (var f = Theme.Head(20))
        using (var br = new SolidBrush(Theme.Text))
            g.DrawString("OW CLUB UPLOADER", f, br, new RectangleF(m, Theme.S(18), w, Theme.S(36)), Theme.Left);
        using (var bar = Theme.Slant(new RectangleF(m, Theme.S(56), Theme.S(44), Theme.S(5)), Theme.S(3)))
        using (var br = new SolidBrush(Theme.Orange))
            g.FillPath(br, bar);
        using (var f = Theme.Ko(9f))
        using (var br = new SolidBrush(Theme.Sub))
            g.DrawString("워크샵 경기 로그를 클럽에 자동 업로드", f, br, new RectangleF(m + Theme.S(54), Theme.S(48), w, Theme.S(20)), Theme.Left);

        using (var f = Theme.Ko(10f, FontStyle.Bold))
        using (var head = Theme.Head(12))
        using (var text = new SolidBrush(Theme.Text))
        using (var orange = new SolidBrush(Theme.Orange))
        {
            if (Api.LoggedIn)
            {
                // The width leaves 120 units free for the 110-wide logout button on the right of
                // the same row.
                g.DrawString(Api.Email, f, text, new RectangleF(m, Theme.S(188), w - Theme.S(120), Theme.S(34)), Theme.Left);
                g.DrawString(cards.Count == 0 ? "클럽 없음" : "클럽 선택", head, orange, new RectangleF(m, Theme.S(230), w, Theme.S(26)), Theme.Left);
            }
            else
                g.DrawString("이메일로 로그인", head, orange, new RectangleF(m, Theme.S(190), w, Theme.S(26)), Theme.Left);
        }
    }

    // 상태 카드, 트레이 아이콘 색과 툴팁
    void SetState(State state, string title, string detail)
    {
        // The numeric value of the state indexes both Accents and dots, so the enum order must
        // match both arrays.
        status.Set(Accents[(int)state], title, detail);
        tray.Icon = Icon = dots[(int)state];
        // The tooltip is the chosen club name (or the app title) followed by the state title, kept
        // to at most 63 characters by Clip63.
        tray.Text = Logic.Clip63((string.IsNullOrEmpty(Store.ClubName) ? "OW 클럽 업로더" : Store.ClubName) + " · " + title);
    }

    // 트레이 아이콘: 상태 색의 점 (아이콘 파일 없음)
    static Icon Dot(Color c)
    {
        using (var bmp = new Bitmap(16, 16))
        {
            using (var g = Graphics.FromImage(bmp))
            using (var br = new SolidBrush(c))
            {
                Theme.Smooth(g);
                // A 12-pixel dot with a 2-pixel transparent border inside the 16x16 bitmap.
                g.FillEllipse(br, 2, 2, 12, 12);
            }
            // The icon wraps its own HICON made by GetHicon, so the bitmap can be disposed after
            // this returns.
            return Icon.FromHandle(bmp.GetHicon());
        }
    }

    // 실패는 상태 카드에 보인다. Api 가 스스로 로그아웃했으면 로그인 화면으로.
    void Fail(string title, Exception ex)
    {
        SetState(State.Error, title, ex.Message);
        if (!Api.LoggedIn) ShowView();
    }

    // ── 로그인 ──
    async void SignIn(string provider)
    {
        // Both buttons stay disabled until the login finishes, fails or times out, so a second
        // login cannot start in the meantime.
        mailButton.Enabled = googleButton.Enabled = false;
        SetState(State.Busy, "로그인 중…", provider == "google"
            ? "브라우저에서 Google 로그인을 마쳐 주세요."
            : "메일로 보낸 로그인 링크를 이 컴퓨터에서 열어 주세요.");
        try
        {
            // The login gets five minutes. After that the token cancels it and the catch shows the
            // failure on the status card.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                await Api.Login(provider, provider == "google" ? null : email.Box.Text.Trim(), cts.Token);
            // Switches to the logged-in view before the clubs arrive. LoadClubs then fills the
            // cards and runs an upload.
            ShowView();
            await LoadClubs();
        }
        catch (Exception ex) { Fail("로그인 실패", ex); }
        finally { mailButton.Enabled = googleButton.Enabled = true; }
    }

    void SignedOut()
    {
        SetState(State.NoClub, "로그인이 필요합니다", "클럽에 등록된 이메일로 로그인 링크를 받거나 Google 로 로그인하세요.");
    }

    void SignOut()
    {
        // Api.Logout also removes the stored session: the logout test reloads it afterwards and
        // finds no login.
        Api.Logout();
        cards.Clear();
        SignedOut();
        ShowView();
    }

    static bool Autostart
    {
        get
        {
            // Autostart counts as on whenever the Run value exists, whatever path it holds.
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunName) != null;
        }
        set
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The exe path is quoted so that paths with spaces still work, and --startup makes
                // the app start hidden. On delete, false means a missing value is ignored instead
                // of throwing.
                if (value) key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --startup");
                else key.DeleteValue(RunName, false);
            }
        }
    }

    // ── 클럽 ──
    internal async Task LoadClubs()
    {
        SetState(State.Busy, "클럽 목록을 불러오는 중…", Api.Email);
        try
        {
            // my_clubs answers with an array of dictionaries, each carrying id and name. Any other
            // shape throws, and the catch reports it through Fail.
            var clubs = (object[])await Api.Rpc("my_clubs", new Dictionary<string, object>());
            cards.Clear();
            foreach (Dictionary<string, object> club in clubs)
            {
                var card = new ClubCard { ClubId = (string)club["id"], Text = (string)club["name"] };
                // The card of the club saved in Store starts selected, so the choice carries over
                // between runs.
                card.Selected = card.ClubId == Store.ClubId;
                card.Click += (s, e) => Choose(card);
                cards.Add(card);
            }
            ShowView();
        }
        catch (Exception ex)
        {
            Fail("클럽 목록을 불러오지 못했습니다", ex);
            // No upload is attempted after a failed load.
            return;
        }
        // An upload runs right after a successful load. With no saved club it only shows the
        // prompt to choose one.
        await Upload();
    }

    async void Choose(ClubCard chosen)
    {
        // The choice is saved before uploading, so Upload and later runs read the new ClubId.
        Store.ClubId = chosen.ClubId;
        Store.ClubName = chosen.Text;
        Store.Save();
        foreach (var card in cards)
        {
            // Exactly one card stays selected. Invalidate repaints each card so the highlight
            // moves.
            card.Selected = card == chosen;
            card.Invalidate();
        }
        await Upload();
    }

    // ── 업로드: 끝난 경기(match_end)의 새 로그만, 한 번에 한 실행 ──
    internal async Task Upload()
    {
        // Returns without any message while another pass runs or nobody is logged in. The timer
        // keeps calling every minute either way.
        if (uploading || !Api.LoggedIn) return;
        if (string.IsNullOrEmpty(Store.ClubId))
        {
            SetState(State.NoClub, "클럽을 선택하세요", "업로드할 클럽을 아래에서 고르면 자동 업로드가 시작됩니다.");
            return;
        }
        uploading = true;
        try
        {
            // done holds the name|length keys of logs already sent to the current club, as written
            // by MarkUploaded.
            var done = Store.Uploaded();
            var files = Directory.Exists(LogDir) ? Directory.GetFiles(LogDir, "*.txt") : new string[0];
            for (int i = 0; i < files.Length; i++)
            {
                // 게임이 쓰고 있는 (아직 끝나지 않은) 경기의 로그도 읽을 수 있게 쓰기 공유로 연다
                byte[] bytes;
                using (var log = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var copy = new MemoryStream())
                {
                    log.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                var name = Path.GetFileName(files[i]);
                // A file is skipped when the same name and byte length were already marked, or
                // when it has no match_end yet. A log that changes length is sent again; for
                // example, a.txt marked at 120 bytes and now 180 bytes is uploaded once more.
                if (done.Contains(name + "|" + bytes.Length) || !Logic.HasMatchEnd(bytes)) continue;

                // The progress count includes every .txt file, skipped ones too. For example, it
                // shows 3/4 while the third of four files is sent.
                SetState(State.Busy, "업로드 중… (" + (i + 1) + "/" + files.Length + ")", name);
                string content;
                // StreamReader detects a byte-order mark, so UTF-16 and UTF-8-with-BOM logs become
                // the same text. Without a mark it reads UTF-8.
                using (var reader = new StreamReader(new MemoryStream(bytes), true)) content = reader.ReadToEnd();
                var answer = await Api.Rpc("upload_log", new Dictionary<string, object>
                {
                    { "club_id", Store.ClubId }, { "file_name", name }, { "content", content },
                });
                // Each file is marked right after it succeeds, so if a later file fails, the
                // earlier ones are not sent again on the next pass. The answer string (added or
                // duplicate) is stored with the mark.
                Store.MarkUploaded(name, bytes.Length, answer as string);
            }
            // The time stamp and the Ok state are set only when the whole pass runs without an
            // exception. A failed file stays unmarked and is retried on the next pass.
            Store.LastUpload = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Store.Save();
            SetState(State.Ok, "자동 업로드 중",
                "오늘 추가한 로그 " + Store.TodayCount() + "개 · 마지막 업로드 " + Store.LastUpload);
        }
        catch (Exception ex) { Fail("업로드 실패", ex); }
        finally { uploading = false; }
    }

    // ── --snapshot: 보이는 그대로의 창을 PNG 로 ──
    public void Snapshot(string path)
    {
        // Paints off-screen. The form's own paint methods draw onto a bitmap's Graphics, then each
        // child draws itself at its bounds, so the window does not need to be visible.
        using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                var e = new PaintEventArgs(g, ClientRectangle);
                OnPaintBackground(e);
                OnPaint(e);
            }
            foreach (Control c in Controls) c.DrawToBitmap(bmp, c.Bounds);
            bmp.Save(path, ImageFormat.Png);
        }
    }
}
