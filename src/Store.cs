/*
 * Stores settings and a per-club upload log as UTF-8 text files under the user's application data
 * folder. Load fills the static fields from key=value lines, and Save rewrites all four. The log
 * path is built from ClubId, so Uploaded, MarkUploaded and TodayCount act on the log of whatever
 * ClubId is set at call time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// 경로, 설정, 업로드 기록.
static class Store
{
    public static readonly string Dir;
    static readonly string SettingsFile;

    public static string ClubId;
    public static string ClubName;
    public static string LastUpload;     // 마지막 실행 날짜
    public static bool AutostartInit;    // 자동 실행을 한 번이라도 설정했는가?

    static Store()
    {
        Dir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "ow-club-uploader");
        SettingsFile = Path.Combine(Dir, "settings.txt");
        Directory.CreateDirectory(Dir);
    }

    public static void Load()
    {
        // With no settings file the fields keep their defaults: null strings and false.
        if (!File.Exists(SettingsFile)) return;
        foreach (var line in File.ReadAllLines(SettingsFile, Encoding.UTF8))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // Splitting at the first '=' lets values contain '='; unknown keys and lines without
            // '=' are skipped.
            string k = line.Substring(0, eq), v = line.Substring(eq + 1);
            if (k == "club") ClubId = v;
            else if (k == "clubName") ClubName = v;
            else if (k == "lastUpload") LastUpload = v;
            else if (k == "autostartInit") AutostartInit = v == "1";
        }
    }

    /// <summary>
    /// Null fields are written as empty values and read back as empty strings, not null.
    /// </summary>
    public static void Save()
    {
        File.WriteAllLines(SettingsFile, new[]
        {
            "club=" + ClubId, "clubName=" + ClubName,
            "lastUpload=" + LastUpload,
            "autostartInit=" + (AutostartInit ? "1" : "0"),
        }, Encoding.UTF8);
    }

    // 클럽별 업로드 기록

    // "이름|크기|날짜|결과"
    static string UploadedFile => Path.Combine(Dir, "uploaded-" + ClubId + ".txt");

    public static HashSet<string> Uploaded()
    {
        var set = new HashSet<string>();
        if (ClubId == null || !File.Exists(UploadedFile)) return set;
        foreach (var line in File.ReadAllLines(UploadedFile, Encoding.UTF8))
        {
            var p = line.Split('|');
            // A file counts as uploaded only when its name and size both match.
            if (p.Length >= 2) set.Add(p[0] + "|" + p[1]);
        }
        return set;
    }

    public static void MarkUploaded(string name, long size, string result)
    {
        File.AppendAllText(UploadedFile,
            name + "|" + size + "|" + DateTime.Now.ToString("yyyy-MM-dd") +
            "|" + result + "\n", Encoding.UTF8);
    }

    public static int TodayCount()
    {
        if (ClubId == null || !File.Exists(UploadedFile)) return 0;
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        return File.ReadAllLines(UploadedFile, Encoding.UTF8).Count(l =>
        {
            var p = l.Split('|');
            // Counts only lines dated today, in local time, whose result is exactly "added".
            return p.Length >= 4 && p[2] == today && p[3] == "added";
        });
    }
}
