namespace DynamicIsland.Core.Settings;

/// <summary>
/// Penentuan murni zona terhalang di sekitar island. Dipisahkan dari jendela dan kursor
/// karena seluruh urusannya angka belaka, sehingga bisa diuji tanpa jendela.
/// </summary>
public static class ObstructionZone
{
    /// <summary>
    /// Lebar zona mengikuti lebar island, dikalikan faktor ini.
    /// </summary>
    public const double WidthMultiplier = 2.5;

    /// <summary>
    /// Lebar minimum zona dalam DiP.
    /// </summary>
    public const double MinimumWidthDip = 420;

    /// <summary>
    /// Apakah kursor berada di zona di atas island. Zona tak pernah lebih sempit dari
    /// island sendiri dan selalu berpusat di tengah island.
    /// </summary>
    /// <param name="cursorX">Kursor di bidang yang sama dengan islandLeft dan
    /// islandWidth.</param>
    /// <param name="cursorY">Kursor di bidang yang sama dengan screenTop dan
    /// zoneHeightPx.</param>
    public static bool IsCursorInZone(
        double cursorX,
        double cursorY,
        double screenTop,
        double islandLeft,
        double islandWidth,
        double zoneHeightPx,
        double widthMultiplier = WidthMultiplier)
    {
        // Koordinat yang tidak terhingga atau ukuran yang tidak sah tidak pernah
        // dianggap berada dalam zona.
        if (!double.IsFinite(cursorX) || !double.IsFinite(cursorY)
            || !double.IsFinite(islandLeft)
            || islandWidth <= 0 || zoneHeightPx <= 0)
        {
            return false;
        }

        // The zone is measured down from screenTop; a cursor above the screen top or lower than
        // zoneHeightPx is outside it.
        var dy = cursorY - screenTop;
        if (dy < 0 || dy > zoneHeightPx)
        {
            return false;
        }

        // Multipliers below 1 would make the zone narrower than the island, so the island width is
        // the floor. Example: width 200 times 2.5 gives 500.
        var zoneWidth = Math.Max(islandWidth * widthMultiplier, islandWidth);
        // The zone is centered on the island's midpoint. Example: left 100, width 200, zone 500
        // gives 200 - 250, so the zone starts at -50.
        var left = islandLeft + islandWidth / 2 - zoneWidth / 2;
        // Both edges are inclusive. MinimumWidthDip is not applied here.
        return cursorX >= left && cursorX <= left + zoneWidth;
    }

    /// <returns>Tinggi zona, terjepit antara 0 dan 120.</returns>
    public static double ClampZoneDip(int dip) => Math.Clamp(dip, min: 0, max: 120);

    /// <summary>Apakah mode yang dipilih adalah Tuck.</summary>
    public static bool IsTuck(IslandObstructionMode mode) => mode == IslandObstructionMode.Tuck;

    /// <summary>
    /// Klik diteruskan ke aplikasi di bawah hanya pada mode ClickThrough, ketika kursor
    /// di zona dan island tidak sedang terbuka.
    /// </summary>
    public static bool ShouldPassClicks(IslandObstructionMode mode, bool cursorInZone, bool isExpanded) =>
        mode == IslandObstructionMode.ClickThrough & cursorInZone && !isExpanded;

    /// <summary>
    /// Buka-dengan-hover diizinkan di luar zona, dan di dalam zona hanya bila mode Off.
    /// </summary>
    public static bool AllowsHoverOpen(IslandObstructionMode mode, bool cursorInZone) =>
        !cursorInZone || mode == IslandObstructionMode.Off;
}
