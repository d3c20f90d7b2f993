/*
 * Helpers for finding a match-end marker in a raw byte body, pulling parameters out of a /callback
 * HTTP request line, clipping text to 63 characters, and building a PKCE verifier and its
 * challenge. QueryOf feeds Param, and NewVerifier's output is what Challenge hashes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

// 순수 로직 — UI 도 부수 효과도 없다.
static class Logic
{
    /// <summary>
    /// The marker is kept in both UTF-8 and little-endian UTF-16, so a body in either encoding
    /// matches.
    /// </summary>
    static readonly byte[] EndUtf8 = Encoding.UTF8.GetBytes(",match_end,");
    static readonly byte[] EndUtf16 = Encoding.Unicode.GetBytes(",match_end,");

    public static bool HasMatchEnd(byte[] body)
    {
        return IndexOf(body, EndUtf8) >= 0 || IndexOf(body, EndUtf16) >= 0;
    }

    static int IndexOf(byte[] hay, byte[] needle)
    {
        for (int i = 0; i <= hay.Length - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    public static string QueryOf(string requestLine)
    {
        string[] parts = (requestLine ?? "").Split(' ');
        // E.g. "GET /callback?code=x HTTP/1.1" gives "code=x"; with no '?' the result is "", and
        // any other path gives null.
        if (parts.Length < 2 || !parts[1].StartsWith("/callback")) return null;
        int q = parts[1].IndexOf('?');
        return q < 0 ? "" : parts[1].Substring(q + 1);
    }

    public static string Param(string query, string name)
    {
        foreach (string kv in (query ?? "").Split('&'))
        {
            int eq = kv.IndexOf('=');
            // Turning '+' into a space before unescaping keeps an encoded %2B as '+'; the first
            // matching key wins.
            if (eq > 0 && kv.Substring(0, eq) == name)
                return Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
        }
        return null;
    }

    public static string Clip63(string s)
    {
        // 62 characters plus the ellipsis keep the result at 63.
        return s.Length > 63 ? s.Substring(0, 62) + "…" : s;
    }

    // PKCE: verifier 는 이 컴퓨터에 남고 challenge 만 URL 에 실린다
    // — 콜백을 가로채도 제3자에게는 쓸모가 없다.
    public static string NewVerifier()
    {
        byte[] bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        // 32 bytes encode to 43 base64url characters.
        return B64Url(bytes);
    }

    public static string Challenge(string verifier)
    {
        using (var sha = SHA256.Create())
            return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }

    static string B64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');
    }
}
