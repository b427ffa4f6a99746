/*
 * Checks launcher search ranking over four fixed entries: the query is trimmed, exact matches come
 * before prefix matches before substring matches, and blank or unmatched queries return nothing.
 */
using DynamicIsland.Core.Launcher;

namespace DynamicIsland.Core.Tests;

public sealed class LauncherTests
{
    private static readonly LauncherEntry[] Entries =
    [
        new("Visual Studio Code", @"C:\code.lnk", "start", "visual studio code"),
        new("Notepad++", @"C:\npp.lnk", "start", "notepad++"),
        new("Notepad", @"C:\notepad.lnk", "start", "notepad"),
        new("Windows Terminal", @"C:\wt.lnk", "start", "windows terminal"),
    ];

    [Fact]
    public void RanksExactThenPrefixThenSubstring()
    {
        // "notepad" matches Notepad exactly and Notepad++ by prefix, and no other entry contains
        // it.
        var names = LauncherSearch.Search(Entries, " notepad ").Select(m => m.Entry.CleanName);
        Assert.Equal(["Notepad", "Notepad++"], names);

        // "code" is only a substring of one name, and a limit of 20 does not pad the result.
        var code = LauncherSearch.Search(Entries, "code", limit: 20);
        Assert.Equal("Visual Studio Code", Assert.Single(code).Entry.CleanName);
    }

    [Fact]
    public void NoMatchOrBlankQueryReturnsNothing()
    {
        Assert.Empty(LauncherSearch.Search(Entries, "zzz"));
        Assert.Empty(LauncherSearch.Search(Entries, "  "));
    }
}
