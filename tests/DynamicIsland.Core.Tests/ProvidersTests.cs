/*
 * Checks provider parsing and histories: battery status from raw power flags, clipboard and
 * notification histories that dedupe and keep the newest first within a capacity, notification
 * preview and age formatting, platform detection and device battery ordering. Histories add at the
 * front, move a repeated entry forward instead of copying it, and drop from the tail when full.
 */
using DynamicIsland.Core.Providers;

namespace DynamicIsland.Core.Tests;

public sealed class ProvidersTests
{
    [Fact]
    public void BatteryParserReadsPowerStatus()
    {
        // 5400 seconds of remaining time formats as one hour thirty minutes, and the low flag
        // marks it low but not critical.
        var low = BatteryStatusParser.Parse(BatteryStatusParser.AcOffline, BatteryStatusParser.FlagLow, 15, 5400);

        Assert.True(low.IsLow);
        Assert.False(low.IsCritical);
        Assert.False(low.IsPluggedIn);
        Assert.Equal("1 jam 30 menit", low.RemainingText);

        // While charging, 5 % is not critical, and a remaining time of -1 gives empty text.
        var charging = BatteryStatusParser.Parse(BatteryStatusParser.AcOnline, BatteryStatusParser.FlagCharging, 5, -1);
        Assert.False(charging.IsCritical);
        Assert.True(charging.IsPluggedIn);
        Assert.Equal("", charging.RemainingText);

        // At 9 % with unknown power the battery is critical, and plugged-in is null because the AC
        // state is unknown.
        Assert.True(BatteryStatusParser.Parse(BatteryStatusParser.AcUnknown, 0, 9, 600).IsCritical);
        Assert.Null(BatteryStatusParser.Parse(BatteryStatusParser.AcUnknown, 0, 9, 600).IsPluggedIn);
    }

    [Theory]
    [InlineData(BatteryStatusParser.FlagNoBattery, 50)]
    [InlineData(BatteryStatusParser.FlagUnknown, 50)]
    [InlineData(0, BatteryStatusParser.PercentUnknown)]
    public void BatteryParserReportsMissingBattery(byte flag, byte percent)
    {
        // No battery, an unknown flag or an unknown percent all return the shared Unknown
        // snapshot.
        Assert.Same(BatterySnapshot.Unknown, BatteryStatusParser.Parse(1, flag, percent, 0));
    }

    [Fact]
    public void ClipboardHistoryMovesRepeatsAndSkipsQuickDuplicates()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        var history = new ClipboardHistory(capacity: 3);

        Assert.True(history.Add(new ClipboardEntry("a", false, null, t0)));
        // The same text 100 ms later is a quick duplicate and refused, and whitespace-only text is
        // refused.
        Assert.False(history.Add(new ClipboardEntry("a", false, null, t0.AddMilliseconds(100))));
        Assert.False(history.Add(new ClipboardEntry("  ", false, null, t0)));
        history.Add(new ClipboardEntry("b", false, null, t0.AddSeconds(1)));
        // The later "a" moves to the front instead of duplicating, so with capacity 3 the order
        // ends as c, image, a and b falls off.
        history.Add(new ClipboardEntry("a", false, null, t0.AddSeconds(2)));
        // An image entry with size (4, 3) previews with its dimensions.
        history.Add(new ClipboardEntry("", true, (4, 3), t0.AddSeconds(3)));
        history.Add(new ClipboardEntry("c", false, null, t0.AddSeconds(4)));

        Assert.Equal(new[] { "c", "Gambar 4x3", "a" }, history.Entries.Select(e => e.Preview));
        // Shrinking capacity to 1 keeps only the newest entry, and 0 throws.
        history.SetCapacity(1);
        Assert.Equal("c", Assert.Single(history.Entries).Text);
        Assert.Throws<ArgumentOutOfRangeException>(() => history.SetCapacity(0));

        // 90 characters plus a newline preview as 77 characters and "...", 80 in all.
        Assert.Equal(new string('x', 77) + "...", new ClipboardEntry(new string('x', 90) + "\n", false, null, t0).Preview);
        // An image entry without a size cannot be copied.
        Assert.False(new ClipboardEntry("", true, null, t0).CanCopy);
        // MaxStoredBytes itself is storable, one byte more is not, and zero bytes never are.
        Assert.True(ClipboardImagePolicy.IsStorable(ClipboardImagePolicy.MaxStoredBytes));
        Assert.False(ClipboardImagePolicy.IsStorable(ClipboardImagePolicy.MaxStoredBytes + 1L));
        Assert.False(ClipboardImagePolicy.IsStorable(0));
    }

    [Fact]
    public void NotificationHistoryKeepsNewestFirst()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        var history = new NotificationHistory(capacity: 2);

        // An entry with a blank title and empty detail is refused.
        Assert.False(history.Add(new NotificationEntry("App", " ", "", t0)));
        history.Add(new NotificationEntry("Telegram", "Rina", "halo", t0));
        history.Add(new NotificationEntry("Discord", "Budi", "hai", t0));
        // The repeated app, title and detail moves to the front; with capacity 2 the last add
        // leaves Mail, then that entry.
        history.Add(new NotificationEntry("Telegram", "Rina", "halo", t0.AddMinutes(1)));
        history.Add(new NotificationEntry("Mail", "x", "y", t0));

        Assert.Equal(new[] { "Mail", "Telegram" }, history.Entries.Select(e => e.App));
    }

    [Fact]
    public void NotificationEntryFormatsPreviewAgeAndInitial()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // The preview joins trimmed lines with single spaces, falls back to the title when detail
        // is blank, and then to a fixed placeholder.
        var entry = new NotificationEntry(" discord", "Judul", " baris\r\nsatu\n\ndua ", t0);

        Assert.Equal("baris satu dua", entry.Preview);
        Assert.Equal("Judul", (entry with { Detail = " " }).Preview);
        Assert.Equal("(tanpa teks)", (entry with { Title = "", Detail = "" }).Preview);
        // The initial is the first letter of the trimmed app name in upper case, or ? when the
        // name is empty.
        Assert.Equal("D", entry.AppInitial);
        Assert.Equal("?", (entry with { App = "" }).AppInitial);
        // A time before the entry reads as just now; minutes and hours get short suffixes, and
        // after two days the label is the local date as dd/MM.
        Assert.Equal("baru saja", entry.AgeLabel(t0.AddSeconds(-5)));
        Assert.Equal("5 mnt", entry.AgeLabel(t0.AddMinutes(5)));
        Assert.Equal("3 jam", entry.AgeLabel(t0.AddHours(3)));
        Assert.Equal(t0.ToLocalTime().ToString("dd/MM"), entry.AgeLabel(t0.AddDays(2)));
    }

    [Fact]
    public void PlatformAndDeviceOrderHelpers()
    {
        // Detection looks at the app name and the optional extra text regardless of case, and
        // unmatched apps are Other.
        Assert.Equal(NotificationPlatform.Telegram, NotificationPlatforms.Detect("App", "via TELEGRAM"));
        Assert.Equal(NotificationPlatform.Discord, NotificationPlatforms.Detect("Discord"));
        Assert.Equal(NotificationPlatform.Other, NotificationPlatforms.Detect("Mail"));

        var devices = new[]
        {
            new DeviceBattery { Name = "mouse" },
            new DeviceBattery { Name = "Keyboard", Percent = 80 },
            new DeviceBattery { Name = "earbuds", Percent = 60 },
            new DeviceBattery { Name = "pen", Percent = 10 },
        };
        // Devices sort by percent ascending with unknown percent last, and the one at 10 % makes
        // AnyLow true.
        Assert.Equal(new[] { "pen", "earbuds", "Keyboard", "mouse" }, DeviceBatteryOrder.ForDisplay(devices).Select(d => d.Name));
        Assert.True(DeviceBatteryOrder.AnyLow(devices));
    }
}
