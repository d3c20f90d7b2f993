/*
 * Signs a user in against a remote auth and REST service, keeps the session, and sends
 * authenticated RPC calls. Login starts a loopback TCP listener, then either opens the browser on
 * the OAuth authorize page or asks the service to send a one-time sign-in by email. It waits for
 * the redirect that carries a code and trades that code, plus the PKCE verifier, for tokens. Keep
 * holds the tokens in static fields and writes the refresh token and email to a per-user protected
 * file, which LoadSession reads back. Rpc calls EnsureAccess to renew an access token that is
 * missing or near expiry, and every request goes through Send, which turns error responses into
 * ApiException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Carries the user-facing message for each login, token and request failure raised here; Send
/// fills it with the server's reason or with the HTTP status.
/// </summary>
class ApiException : Exception
{
    public ApiException(string m) : base(m) { }
}

static class Api
{
    // SUPABASE_URL 이 있으면 Config.SupabaseUrl 대신 쓴다 (이 컴퓨터의 stand-in 등)
    static readonly string Url = Environment.GetEnvironmentVariable("SUPABASE_URL") ?? Config.SupabaseUrl;
    const string Key = Config.AnonKey;
    const int CallbackPort = Config.CallbackPort;
    const string CallbackPath = "/callback";

    /// <summary>
    /// One client is shared by every request, and the 30-second timeout applies to each call, the
    /// token exchange included.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly string SessionFile = Path.Combine(Store.Dir, "session.bin");

    /// <summary>
    /// Access token and expiresAt live only in this process, while refresh is also written to disk;
    /// a non-null refresh is what LoggedIn and EnsureAccess treat as a session.
    /// </summary>
    static string access;
    static string refresh;
    static DateTime expiresAt;

    public static string Email { get; private set; }
    public static bool LoggedIn { get { return refresh != null; } }

    static Api()
    {
        // OR-ing in TLS 1.2 keeps whatever protocols were already allowed; the apikey header then
        // goes on every request, token calls included.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Http.DefaultRequestHeaders.Add("apikey", Key);
    }

    // ── 세션 (refresh token 과 이메일, 사용자 계정에 묶어 암호화 저장) ──
    public static void LoadSession()
    {
        // The file holds the refresh token, a newline, then the email; any failure, such as no
        // file or data protected under another Windows account, leaves the app logged out.
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
            var parts = Encoding.UTF8.GetString(raw).Split('\n');
            refresh = parts[0];
            Email = parts.Length > 1 ? parts[1] : "";
        }
        catch { refresh = null; }
    }

    public static void Logout()
    {
        // Memory is cleared first, so the app counts as logged out even when deleting the file
        // fails.
        refresh = null; access = null; Email = null;
        try { File.Delete(SessionFile); } catch { }
    }

    // ── 로그인: 로컬 콜백 리스너로 OAuth/이메일 코드를 받아 세션으로 교환 (PKCE) ──
    static string CallbackUrl { get { return "http://127.0.0.1:" + CallbackPort + CallbackPath; } }

    public static async Task Login(string provider, string email, CancellationToken ct)
    {
        // The verifier stays in memory until the token exchange, and only its challenge is sent up
        // front.
        var verifier = Logic.NewVerifier();
        var challenge = Logic.Challenge(verifier);

        // The listener starts before the browser or email step so the redirect has a port to land
        // on; a busy port fails at once with ApiException.
        var listener = new TcpListener(IPAddress.Loopback, CallbackPort);
        try { listener.Start(); }
        catch (SocketException) { throw new ApiException("로그인 준비 실패: 포트 " + CallbackPort + " 사용 중"); }

        try
        {
            if (provider == "google")
                Process.Start(Url + "/auth/v1/authorize?provider=google&redirect_to="
                    + Uri.EscapeDataString(CallbackUrl) + "&code_challenge=" + challenge + "&code_challenge_method=s256");
            else
                await Send(HttpMethod.Post, "/auth/v1/otp?redirect_to=" + Uri.EscapeDataString(CallbackUrl), new Dictionary<string, object>
                {
                    { "email", email }, { "create_user", false },
                    { "code_challenge", challenge }, { "code_challenge_method", "s256" },
                }, false);

            // The code from the redirect is exchanged together with the verifier, and Keep stores
            // the resulting tokens; the finally block frees the port on success, failure or
            // cancellation.
            var code = await WaitForCode(listener, ct);
            Keep((Dictionary<string, object>)await Send(HttpMethod.Post, "/auth/v1/token?grant_type=pkce",
                new Dictionary<string, object> { { "auth_code", code }, { "code_verifier", verifier } }, false));
        }
        finally { listener.Stop(); }
    }

    async static Task<string> WaitForCode(TcpListener listener, CancellationToken ct)
    {
        // Cancelling stops the listener, which makes the pending accept throw; the filter turns
        // only that case into a timeout ApiException, while other socket errors propagate
        // unchanged.
        using (ct.Register(listener.Stop))
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch when (ct.IsCancellationRequested) { throw new ApiException("로그인 시간이 지났습니다"); }

                using (client)
                using (var stream = client.GetStream())
                {
                    string line;
                    // Only the request line is read, for example GET /callback?code=abc HTTP/1.1,
                    // because that is where the query string sits.
                    using (ct.Register(client.Close))
                        try { line = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync(); }
                        catch when (ct.IsCancellationRequested) { throw new ApiException("로그인 시간이 지났습니다"); }
                    if (line == null) continue;   // 요청 없이 닫힌 연결 (브라우저의 미리 연결 등)
                    var query = Logic.QueryOf(line);
                    var code = query == null ? null : Logic.Param(query, "code");
                    var err = query == null ? null : (Logic.Param(query, "error_description") ?? Logic.Param(query, "error"));

                    // Error text is HTML-encoded before it goes into the page; a request with
                    // neither code nor error gets an empty page, and the loop waits for the next
                    // connection.
                    var msg = code != null ? "로그인 완료. 이 창을 닫아도 됩니다."
                            : err != null ? "로그인 실패: " + WebUtility.HtmlEncode(err) : "";
                    var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>클럽 업로더</title><body style='font:16px sans-serif;padding:40px'>" + msg);
                    var header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                        + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(body, 0, body.Length);

                    if (code != null) return code;
                    if (err != null) throw new ApiException("로그인 실패: " + err);
                }
            }
        }
    }

    static void Keep(Dictionary<string, object> tok)
    {
        access = (string)tok["access_token"];
        refresh = (string)tok["refresh_token"];
        // Expiry is set 60 seconds early so the token is renewed before it lapses mid-request:
        // expires_in 3600 leads to a refresh after 3540 seconds.
        expiresAt = DateTime.UtcNow.AddSeconds(Convert.ToDouble(tok["expires_in"]) - 60);
        // When the response carries no user email, the previous Email is kept, so a refresh still
        // writes the same address to the file.
        var user = tok.ContainsKey("user") ? tok["user"] as Dictionary<string, object> : null;
        if (user != null && user.ContainsKey("email")) Email = (string)user["email"];

        var raw = Encoding.UTF8.GetBytes(refresh + "\n" + Email);
        File.WriteAllBytes(SessionFile, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
    }

    async static Task EnsureAccess()
    {
        // A failed refresh, such as one using a revoked token, logs out and asks for a new login
        // instead of retrying.
        if (refresh == null) throw new ApiException("다시 로그인 필요");
        if (access != null && DateTime.UtcNow < expiresAt) return;
        try
        {
            Keep((Dictionary<string, object>)await Send(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
                new Dictionary<string, object> { { "refresh_token", refresh } }, false));
        }
        catch (ApiException) { Logout(); throw new ApiException("다시 로그인 필요"); }
    }

    // ── RPC ──
    public async static Task<object> Rpc(string fn, Dictionary<string, object> args)
    {
        // EnsureAccess runs first so the bearer token that Send attaches is current.
        await EnsureAccess();
        return await Send(HttpMethod.Post, "/rest/v1/rpc/" + fn, args, true);
    }

    async static Task<object> Send(HttpMethod method, string path, object body, bool auth)
    {
        var req = new HttpRequestMessage(method, Url + path);
        if (auth) req.Headers.Add("Authorization", "Bearer " + access);
        req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
        using (var res = await Http.SendAsync(req))
        {
            var text = await res.Content.ReadAsStringAsync();
            object obj = null;
            // An empty or unparseable body becomes null instead of an error, so a successful call
            // with no body returns null.
            try { obj = text.Length == 0 ? null : Json.DeserializeObject(text); } catch { }
            if (res.IsSuccessStatusCode) return obj;

            // The first string found among message, msg, error_description and error becomes the
            // reason: a 400 body {"error":"x","msg":"y"} yields "y", and a body with none of them
            // yields "HTTP 400".
            var dict = obj as Dictionary<string, object>;
            string reason = null;
            if (dict != null)
                foreach (var k in new[] { "message", "msg", "error_description", "error" })
                    if (dict.ContainsKey(k) && dict[k] is string) { reason = (string)dict[k]; break; }
            throw new ApiException(reason ?? ("HTTP " + (int)res.StatusCode));
        }
    }
}
