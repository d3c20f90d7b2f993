/*
 * Drives TrayApp as a user would, against the local backend and its seeded users and clubs. The
 * tests type an address and press the default button, open the mailed link, click club cards and
 * logout, and run uploads over prepared log files. Clicks go through the protected Control.OnClick
 * by reflection, so no window has to be shown. Sign-in and upload finish asynchronously, so the
 * tests poll the status card and controls with Sandbox.Until. All tests share the one backend and
 * settings folder set up by Sandbox.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// 사용자가 하는 일을 TrayApp 으로: stubs/supabase.json 의 사용자와 클럽
public class JobTests
{
    const string Mina = "mina@example.com";   // 두 클럽의 회원

    public JobTests() { Sandbox.Init(); }

    static StatusCard Status(TrayApp app) { return app.Controls.OfType<StatusCard>().Single(); }

    static void Click(Control control)
    {
        // Calls OnClick directly, which raises Click without the control being shown.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    static async Task SignIn()
    {
        // The login task is started but not awaited, because it completes only after the mailed
        // link is opened.
        var login = Api.Login("email", Mina, CancellationToken.None);
        await Sandbox.OpenMailedLink(Mina);
        await login;
    }

    [Fact]
    public async Task SignInByMailShowsTheClubsUntilLogout()
    {
        Api.Logout();
        using (var app = new TrayApp(false))
        {
            app.Controls.OfType<OwInput>().Single().Box.Text = Mina;
            // In the signed-out view AcceptButton is the mail login button.
            Click((Control)app.AcceptButton);
            await Sandbox.OpenMailedLink(Mina);
            // Waits for LoadClubs to rebuild the view with both club cards.
            await Sandbox.Until(() => app.Controls.OfType<ClubCard>().Count() == 2);
            Assert.Equal(Mina, Api.Email);
            Assert.Equal(new[] { "블루 팔콘스", "한강 워크샵 리그" }, app.Controls.OfType<ClubCard>().Select(c => c.Text));

            Click(app.Controls.OfType<OwButton>().Single(b => b.Text == "로그아웃"));
            Assert.Single(app.Controls.OfType<OwInput>());
            // Reloading from disk checks that logout removed the stored session, not just the one
            // in memory.
            Api.LoadSession();
            Assert.False(Api.LoggedIn);
        }
    }

    [Fact]
    public async Task UnknownAddressShowsTheBackendsMessage()
    {
        Api.Logout();
        using (var app = new TrayApp(false))
        {
            app.Controls.OfType<OwInput>().Single().Box.Text = "nobody@example.com";
            Click((Control)app.AcceptButton);
            // A failure shows as the Error accent with the backend's message as the detail.
            // SignIn's finally re-enables the button afterwards.
            await Sandbox.Until(() => Status(app).Accent == Theme.Error);
            Assert.Equal("Signups not allowed for otp", Status(app).Detail);
            await Sandbox.Until(() => ((Control)app.AcceptButton).Enabled);
        }
    }

    [Fact]
    public async Task SilentConnectionNeitherHoldsNorEndsTheSignIn()
    {
        // 요청 줄을 보내지 않는 연결 (브라우저의 미리 연결 등)
        using (var cts = new CancellationTokenSource())
        using (var silent = new System.Net.Sockets.TcpClient())
        {
            // A connection that never sends a request line is left open. The 500 ms cancel must
            // still end the login within the 5-second bound.
            var login = Api.Login("email", Mina, cts.Token);
            silent.Connect("127.0.0.1", Config.CallbackPort);
            cts.CancelAfter(500);
            Assert.Same(login, await Task.WhenAny(login, Task.Delay(5000)));
            Assert.Equal("로그인 시간이 지났습니다", (await Assert.ThrowsAsync<ApiException>(() => login)).Message);
            // Consumes the mail line this login produced, so a later OpenMailedLink does not pick
            // it up.
            Sandbox.Next("mail to " + Mina);
        }
        // 요청 없이 닫히면 그 뒤에 온 링크로 로그인된다
        Api.Logout();
        using (var silent = new System.Net.Sockets.TcpClient())
        {
            var login = Api.Login("email", Mina, CancellationToken.None);
            silent.Connect("127.0.0.1", Config.CallbackPort);
            var link = Sandbox.OpenMailedLink(Mina);
            // The idle connection is held open while the link is opened, then closed. The login
            // must still complete.
            await Task.Delay(500);
            silent.Close();
            await link;
            await login;
            Assert.True(Api.LoggedIn);
        }
    }

    [Fact]
    public async Task ChosenClubGetsEachFinishedLogOnce()
    {
        await SignIn();
        // b-utf16 과 b-utf8 은 같은 경기: 글자가 제대로 읽히면 클럽에는 한 번만 더해진다
        const string ilios = "[21:00] 0,match_start,일리오스\n[21:12] 1,match_end,0,3\n";
        Sandbox.Logs(("a.txt", "[20:01] 0,match_start,Busan\n[20:15] 1,match_end,2,1\n", new UTF8Encoding(false)),
            ("b-utf16.txt", ilios, Encoding.Unicode), ("b-utf8.txt", ilios, Encoding.UTF8),
            ("c.txt", "[22:00] 0,match_start,Dorado\n", new UTF8Encoding(false)));
        // With no club chosen, LoadClubs stops at the Idle prompt instead of uploading.
        Store.ClubId = Store.ClubName = null;
        using (var app = new TrayApp(false))
        {
            await app.LoadClubs();
            Assert.Equal(Theme.Idle, Status(app).Accent);
            var club = app.Controls.OfType<ClubCard>().Single(c => c.Text == "한강 워크샵 리그");
            Click(club);
            await Sandbox.Until(() => Status(app).Accent == Theme.Ok);
            Assert.True(club.Selected);

            // Clearing ClubId and loading from disk proves the choice was saved.
            Store.ClubId = null;
            Store.Load();
            Assert.Equal(club.ClubId, Store.ClubId);
            var uploaded = Path.Combine(Store.Dir, "uploaded-" + club.ClubId + ".txt");
            var marked = File.ReadAllLines(uploaded).Select(l => l.Split('|')).ToList();
            // c.txt has no match_end, so it is never marked.
            Assert.Equal(new[] { "a.txt", "b-utf16.txt", "b-utf8.txt" }, marked.Select(p => p[0]).OrderBy(n => n));
            // Field 3 of each mark line is the server's answer. The second copy of the same match
            // comes back as duplicate.
            Assert.Equal(new[] { "added", "added", "duplicate" }, marked.Select(p => p[3]).OrderBy(a => a));
            // Only added answers count for today, so two of the three marks.
            Assert.StartsWith("오늘 추가한 로그 2개 · 마지막 업로드 " + DateTime.Now.ToString("yyyy-MM-dd"), Status(app).Detail);

            // A second pass finds every name and length already marked and adds no lines.
            await app.Upload();
            Assert.Equal(3, File.ReadAllLines(uploaded).Length);
        }
    }

    [Fact]
    public async Task FailedUploadIsTriedAgainOnTheNextRun()
    {
        await SignIn();
        Sandbox.Logs(("d.txt", "[23:10] 1,match_end,1,1\n", new UTF8Encoding(false)));
        Store.ClubId = "c1a0b000-0001-4d2e-8f00-00000000c001";
        using (var app = new TrayApp(false))
        {
            // With the backend process killed the upload throws, leaving Error and no mark for
            // d.txt. Restarting the backend in finally keeps later tests working.
            Sandbox.StopBackend();
            try { await app.Upload(); }
            finally { Sandbox.StartBackend(); }
            Assert.Equal(Theme.Error, Status(app).Accent);
            Assert.DoesNotContain(Store.Uploaded(), l => l.StartsWith("d.txt|"));

            await app.Upload();
            Assert.Equal(Theme.Ok, Status(app).Accent);
            Assert.Contains(Store.Uploaded(), l => l.StartsWith("d.txt|"));
        }
    }

    [Fact]
    public void SnapshotSavesThePaintedWindow()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (var app = new TrayApp(false))
        {
            app.Snapshot(path);
            using (var png = new Bitmap(path))
            {
                Assert.Equal(app.ClientSize, png.Size);
                // Pixel (1,1) lies in the first rows of the header gradient, which the test
                // expects to be exactly the top colour.
                Assert.Equal(Theme.BgTop.ToArgb(), png.GetPixel(1, 1).ToArgb());
            }
        }
    }
}
