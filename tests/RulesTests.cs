/*
 * Unit checks for the pure helpers in Logic and for how Store saves and loads, with no window
 * involved. StoreTests uses the temporary settings folder that Sandbox points the app to, and it
 * gives each list test a new random club id so earlier marks do not leak in. The Logic checks
 * cover finding the match_end marker in either text encoding, reading parameters from an HTTP
 * request line, and clipping tooltip text.
 */
using System;
using System.Text;
using Xunit;

public class LogicTests
{
    [Fact]
    public void MatchEndIsFoundInUtf8AndUtf16Logs()
    {
        Assert.True(Logic.HasMatchEnd(Encoding.UTF8.GetBytes("[20:15:00] 1,match_end,2,1")));
        Assert.True(Logic.HasMatchEnd(Encoding.Unicode.GetBytes("[20:15:00] 1,match_end,2,1")));
        Assert.False(Logic.HasMatchEnd(Encoding.UTF8.GetBytes("[20:01:02] 0,match_start,Busan")));
        // Three zero bytes contain the marker in neither encoding, so the result is false.
        Assert.False(Logic.HasMatchEnd(new byte[3]));
    }

    [Fact]
    public void CallbackRequestLineGivesItsParameters()
    {
        // Parameters are percent- and plus-decoded: %2F becomes / and + becomes a space.
        var query = Logic.QueryOf("GET /callback?code=ab%2Fc&error_description=Link+expired HTTP/1.1");
        Assert.Equal("ab/c", Logic.Param(query, "code"));
        Assert.Equal("Link expired", Logic.Param(query, "error_description"));
        Assert.Null(Logic.Param(query, "error"));
        // A bare /callback path gives an empty query, while any other path or a null line gives
        // null.
        Assert.Equal("", Logic.QueryOf("GET /callback HTTP/1.1"));
        Assert.Null(Logic.QueryOf("GET /favicon.ico HTTP/1.1"));
        Assert.Null(Logic.QueryOf(null));
    }

    [Fact]
    public void TooltipIsClippedTo63Characters()
    {
        Assert.Equal("한강 워크샵 리그", Logic.Clip63("한강 워크샵 리그"));
        var clipped = Logic.Clip63(new string('x', 80));
        // An 80-character text is cut so the result, ellipsis included, is exactly 63 characters
        // long.
        Assert.Equal(63, clipped.Length);
        Assert.EndsWith("…", clipped);
    }
}

public class StoreTests
{
    public StoreTests() { Sandbox.Init(); }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        Store.ClubId = "c-1"; Store.ClubName = "블루 팔콘스"; Store.LastUpload = "2026-12-11 20:15"; Store.AutostartInit = true;
        Store.Save();
        Store.ClubId = Store.ClubName = Store.LastUpload = null; Store.AutostartInit = false;
        Store.Load();
        Assert.Equal("c-1", Store.ClubId);
        Assert.Equal("블루 팔콘스", Store.ClubName);
        Assert.Equal("2026-12-11 20:15", Store.LastUpload);
        Assert.True(Store.AutostartInit);
    }

    [Fact]
    public void TodayCountsOnlyAddedLogsOfTheClub()
    {
        Store.ClubId = "store-" + Guid.NewGuid().ToString("N");
        Store.MarkUploaded("a.txt", 10, "added");
        Store.MarkUploaded("b.txt", 20, "duplicate");
        // Uploaded returns only the name|length keys, without the stored answer.
        Assert.Equal(new[] { "a.txt|10", "b.txt|20" }, Store.Uploaded());
        // Only the added answer counts toward today.
        Assert.Equal(1, Store.TodayCount());
        Store.ClubId = "store-" + Guid.NewGuid().ToString("N");
        // A new club id starts with an empty list, showing that marks are kept per club.
        Assert.Empty(Store.Uploaded());
    }
}
