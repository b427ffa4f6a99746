/*
 * Drives the overlay window through each island size and each page in ExpandedDeck.Order, one page
 * at a time on a timer, and inspects the resulting visual tree for layout faults. Start runs a
 * self-test of the LayoutRules checks, applies the first size and queues its pages. Pump then
 * alternates between opening a page, waiting for it to lay out and calling Audit. When a size's
 * queue is empty, Pump refills it for the next size. Audit and its helpers append every finding to
 * one shared issue list, which is printed and logged after the last size, just before the shutdown
 * callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.App.Views;
using DynamicIsland.Core.Layout;
using DynamicIsland.Core.Settings;
using DynamicIsland.Core.State;

namespace DynamicIsland.App;

/// <summary>
/// Pemeriksa layout lintas ukuran: tiap halaman x tiap ukuran island, baca geometri ASLI
/// dari pohon visual (bukan ditebak) dan laporkan teks terpotong, elemen yang keluar badan
/// panel, atau label yang menimpa tombol.
///
/// Pemotongan teks diperiksa dengan membandingkan lebar alami teks terhadap lebar kotak
/// hasil layout.
/// </summary>
internal sealed class LayoutAuditRunner
{
    /// <summary>
    /// Ketiga ukuran fisik island yang diaudit.
    /// </summary>
    private static readonly IslandSizeChoice[] Sizes =
    {
        IslandSizeChoice.Small,
        IslandSizeChoice.Medium,
        IslandSizeChoice.Large,
    };

    /// <summary>
    /// Halaman-halaman yang akan diaudit pada setiap ukuran.
    /// </summary>
    private static readonly IslandPage[] AuditedPages = ExpandedDeck.Order;

    private readonly OverlayWindow _overlay;
    private readonly Action _shutdown;
    /// <summary>
    /// Ticks every 120 ms at Background priority, so pending layout and render work at higher
    /// priority is handled before each tick. Ticks run on the UI thread, so one Pump call finishes
    /// before the next begins.
    /// </summary>
    private readonly DispatcherTimer _driver;
    /// <summary>
    /// Pages still to open for the current size. Each name joins the size and the page, so findings
    /// from different sizes stay apart in the report.
    /// </summary>
    private readonly Queue<(string Name, IslandPage Page)> _pages = new();
    /// <summary>
    /// Collects findings from the self-test, every page and every size. It is never cleared, so the
    /// final count covers the whole run.
    /// </summary>
    private readonly List<string> _allIssues = new();

    private string _activeSize = IslandSizeChoice.Medium.ToString();
    private bool _measuring;
    private DateTimeOffset _readyAt;
    /// <summary>
    /// Name of the page that has been opened but not yet audited. While it is non-null, Pump only
    /// waits or audits and dequeues nothing.
    /// </summary>
    private string? _active;
    /// <summary>
    /// Index into Sizes. It advances only when the queue is empty and no page is active; once it
    /// reaches Sizes.Length, the run ends.
    /// </summary>
    private int _sizeIndex;

    /// <summary>Sistem keputusan dibuktikan dulu, memakai kotak yang sengaja dikalahkan
    /// teksnya. Kalau ini gagal, semua hasil audit di bawah tidak bisa dipercaya — dan itu
    /// dicetak sekeras-kerasnya.</summary>
    private void RunSelfTest()
    {
        // All three text cases use the same string with a natural width of 321. The test expects
        // it to be clipped in a 40-wide box without trimming, to fit in a 400-wide box, and to
        // pass in the 40-wide box when trimming is on.
        var clipped = LayoutRules.IsTextClipped(
            "TeksPanjangYangPastiMelebihiLebarYangTersediaTanpaElipsis", 40, 321, trimming: false);
        var fits = !LayoutRules.IsTextClipped(
            "TeksPanjangYangPastiMelebihiLebarYangTersediaTanpaElipsis", 400, 321, trimming: false);
        var ellipsed = !LayoutRules.IsTextClipped(
            "TeksPanjangYangPastiMelebihiLebarYangTersediaTanpaElipsis", 40, 321, trimming: true);
        Console.WriteLine($"[LAYOUT] selftest {(clipped && fits && ellipsed ? "PASS" : "FAIL")} " +
                          $"pemeriksa-teks sempit={clipped} lebar={fits} elipsis={ellipsed}");
        // A failing case is only recorded as an issue. It raises the final count, but the audit
        // still runs.
        if (!clipped || !fits || !ellipsed)
        {
            _allIssues.Add("selftest: pemeriksa teks salah menilai");
        }

        // The arguments are left, top, right and bottom, then the body width and height, as at the
        // call in Audit. A right edge of 120 in a 100-wide body and a left edge of -4 are both
        // expected to overflow; a right edge of 90 is expected to fit.
        bool keluar = LayoutRules.OverflowsBounds(10, 5, 120, 30, 100, 40);
        bool dalam = !LayoutRules.OverflowsBounds(10, 5, 90, 30, 100, 40);
        bool kiri = LayoutRules.OverflowsBounds(-4, 0, 20, 20, 100, 40);
        Console.WriteLine($"[LAYOUT] selftest {(keluar && dalam && kiri ? "PASS" : "FAIL")} " +
                          $"pemeriksa-overflow keluar={keluar} dalam={dalam} kiri={kiri}");
        if (!keluar || !dalam || !kiri)
        {
            _allIssues.Add("selftest: pemeriksa overflow salah menilai");
        }

        // The arguments are the nav row's bottom, the content's top and the minimum gap, as in
        // AuditNavRowClearance. Content at 92 (above the bottom of 100) and at 104 (gap 4, under
        // 8) are expected to be too close; content at 120 (gap 20) is not.
        bool overlap = LayoutRules.IsTooClose(100, 92, 8);
        bool crowded = LayoutRules.IsTooClose(100, 104, 8);
        bool roomy = !LayoutRules.IsTooClose(100, 120, 8);
        Console.WriteLine($"[LAYOUT] selftest {(overlap && crowded && roomy ? "PASS" : "FAIL")} " +
                          $"pemeriksa-jarak tumpang={overlap} rapat={crowded} cukup={roomy}");
        if (!overlap || !crowded || !roomy)
        {
            _allIssues.Add("selftest: pemeriksa jarak salah menilai");
        }
    }

    public LayoutAuditRunner(OverlayWindow overlay, Action shutdown)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _driver = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _driver.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        // Hover and gaze tracking are switched off before any page is opened, so only the audit
        // changes the island's state during the run.
        _overlay.HoverEnabled = false;
        _overlay.GazeTrackingEnabled = false;
        // Runs before any page, so self-test failures come first in the issue list.
        RunSelfTest();
        // The first size is applied here; Pump applies later sizes. The first tick dequeues a page
        // right away, and that page's 900 ms wait covers the settling time.
        _overlay.IslandSize = Sizes[0];
        _activeSize = Sizes[0].ToString();
        foreach (var page in AuditedPages)
        {
            _pages.Enqueue(($"{_activeSize}/{page}", page));
        }

        _driver.Start();
    }

    private void Pump()
    {
        // An empty queue with no active page means the current size is finished. Pump either moves
        // to the next size or, after the last entry in Sizes, prints the summary and shuts down.
        if (_pages.Count == 0 && _active is null)
        {
            if (++_sizeIndex < Sizes.Length)
            {
                _overlay.IslandSize = Sizes[_sizeIndex];
                _activeSize = Sizes[_sizeIndex].ToString();
                foreach (var page in AuditedPages)
                {
                    _pages.Enqueue(($"{_activeSize}/{page}", page));
                }

                _readyAt = DateTimeOffset.UtcNow.AddMilliseconds(400);
                // Returning here leaves at least one timer tick between the size change and
                // opening the first page of the new size.
                return;
            }

            // The timer is stopped before the summary and shutdown, so Pump is not entered again.
            _driver.Stop();
            var total = _allIssues.Count;
            Console.WriteLine($"[LAYOUT] selesai masalah={total}");
            foreach (var issue in _allIssues)
            {
                Console.WriteLine("[LAYOUT] " + issue);
            }

            Log.Info($"[LAYOUT] selesai masalah={total}");
            _shutdown();
            return;
        }

        // Fase ukur: menunggu sampai halaman sudah ter-render betul, supaya
        // ActualWidth yang dibaca adalah lebar nyata, bukan ukuran awal kosong.
        if (_active is not null)
        {
            // Each tick before _readyAt returns without doing anything. A page opened at time T is
            // audited on the first tick at or after T + 900 ms.
            if (_measuring || DateTimeOffset.UtcNow < _readyAt)
            {
                return;
            }

            // Clearing _active lets the following tick open the next queued page, so pages are
            // audited strictly one after another.
            Audit(_active);
            _active = null;
            _measuring = false;
            return;
        }

        // Reached only when no page is active and the queue is non-empty, because the empty case
        // returned above.
        var item = _pages.Dequeue();
        _active = item.Name;
        _measuring = true;
        _overlay.OpenPageForAudit(item.Page);
        _readyAt = DateTimeOffset.UtcNow.AddMilliseconds(900);
        _measuring = false;
    }

    /// <summary>
    /// Memeriksa pohon visual SETELAH layout jalan untuk satu halaman.
    /// </summary>
    private void Audit(string pageName)
    {
        var body = _overlay.SurfaceBodyForAudit;
        // Every bound below is measured relative to this body. With no width yet, the page is
        // reported once and skipped.
        if (body is null || body.ActualWidth <= 0)
        {
            _allIssues.Add($"{pageName}: badan panel belum ter-layout");
            return;
        }

        var page = _overlay.VisiblePageForAudit;
        if (page is null)
        {
            _allIssues.Add($"{pageName}: halaman tidak terlihat");
            return;
        }

        var bodyWidth = body.ActualWidth;
        var bodyHeight = body.ActualHeight;
        var clipped = 0;
        var overflow = 0;
        var textScanned = 0;
        var textSeen = 0;

        // textScanned counts every TextBlock in the page. textSeen counts only visible, non-empty
        // ones that have a width. Both appear in the stat line.
        foreach (var text in Descendants<TextBlock>(page))
        {
            textScanned++;
            if (!text.IsVisible || string.IsNullOrEmpty(text.Text))
            {
                continue;
            }

            if (text.ActualWidth <= 0)
            {
                continue;
            }

            textSeen++;
            // Setting this variable to "1" prints each counted TextBlock's box width, measured
            // width, trimming and wrapping, including text that passes.
            if (Environment.GetEnvironmentVariable("BRADAVAN_AUDIT_VERBOSE") == "1")
            {
                Console.WriteLine($"[LAYOUT] dbg {pageName} \"{Shorten(text.Text)}\" " +
                    $"w={text.ActualWidth:F0} natural={MeasureNaturalWidth(text):F0} " +
                    $"trim={text.TextTrimming} wrap={text.TextWrapping}");
            }

            // Hanya teks sebaris yang tidak di-wrap dianggap "satu baris panjang"; teks yang
            // memang multi-baris memotong secara normal dan bukan bug.
            if (text.TextWrapping != TextWrapping.NoWrap)
            {
                continue;
            }

            // IsClipped compares the measured natural width with ActualWidth. Any trimming mode
            // other than None is passed to the rule as trimming.
            if (!IsClipped(text))
            {
                continue;
            }

            // The natural width is measured a second time here, only for the report.
            var natural = MeasureNaturalWidth(text);
            clipped++;
            _allIssues.Add(
                $"{pageName}: teks terpotong \"{Shorten(text.Text)}\" " +
                $"alami={natural:F0} tersedia={text.ActualWidth:F0}");
        }

        if (clipped > 0)
        {
            Log.Warn($"[LAYOUT] {pageName}: {clipped} teks terpotong");
        }

        foreach (var element in Descendants<FrameworkElement>(page))
        {
            if (!element.IsVisible || element.ActualWidth <= 0)
            {
                continue;
            }

            // Di dalam ScrollViewer hanya overflow horizontal yang dihitung.
            if (IsInsideScrollViewer(element, page) && !IsHorizontalOverflow(element, body))
            {
                continue;
            }

            // Shape, Canvas, dan Viewbox dikeluarkan dari pemeriksaan overflow.
            if (element is Shape or Canvas or Viewbox)
            {
                continue;
            }

            Rect bounds;
            try
            {
                // TransformToAncestor throws InvalidOperationException when body is not a visual
                // ancestor of the element. Such elements are skipped and not reported.
                bounds = element.TransformToAncestor(body).TransformBounds(
                    new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            // The bounds are in body coordinates, so the allowed box runs from 0 to bodyWidth and
            // from 0 to bodyHeight.
            if (LayoutRules.OverflowsBounds(
                    bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, bodyWidth, bodyHeight))
            {
                overflow++;
                var kind = DescribeElement(element);
                _allIssues.Add(
                    $"{pageName}: keluar badan {kind} " +
                    $"kiri={bounds.Left:F0} atas={bounds.Top:F0} " +
                    $"kanan={bounds.Right:F0}/{bodyWidth:F0} " +
                    $"bawah={bounds.Bottom:F0}/{bodyHeight:F0}");
            }
        }

        if (overflow > 0)
        {
            Log.Warn($"[LAYOUT] {pageName}: {overflow} elemen keluar badan");
        }

        // Collision and nav-row findings are added to clipped. They show under "terpotong" in the
        // stat line and also stop the ok line from printing.
        clipped += AuditLabelButtonCollisions(page, pageName);
        clipped += AuditNavRowClearance(pageName);

        Console.WriteLine(
            $"[LAYOUT] stat {pageName}: textblock={textScanned} " +
            $"terlihat={textSeen} terpotong={clipped} keluar={overflow}");
        if (clipped == 0 && overflow == 0)
        {
            Console.WriteLine($"[LAYOUT] ok {pageName}");
            Log.Info($"[LAYOUT] ok {pageName}");
        }
    }

    /// <summary>
    /// Mencari label teks terlihat yang menimpa tombol terlihat yang bukan induknya.
    /// Tiap label dilaporkan paling banyak satu kali.
    /// </summary>
    private int AuditLabelButtonCollisions(FrameworkElement page, string pageName)
    {
        var collisions = 0;
        // Buttons are collected once per page and measured, like the labels, relative to the page.
        // A page without visible, sized buttons returns 0 immediately.
        var buttons = Descendants<Button>(page)
            .Where(button => button.IsVisible && button.ActualWidth > 0 && button.ActualHeight > 0)
            .ToList();
        if (buttons.Count == 0)
        {
            return 0;
        }

        foreach (var text in Descendants<TextBlock>(page))
        {
            if (!text.IsVisible || string.IsNullOrEmpty(text.Text) ||
                text.ActualWidth <= 0 || text.ActualHeight <= 0)
            {
                continue;
            }

            var label = BoundsOf(text, page);

            // Hanya lebar yang benar-benar terisi teks yang dihitung, bukan seluruh kotak label.
            var inkWidth = Math.Min(label.Width, MeasureNaturalWidth(text));
            label = new Rect(label.Left, label.Top, Math.Max(0d, inkWidth), label.Height);

            foreach (var button in buttons)
            {
                // Text inside the button, such as its own content, always overlaps it, so it is
                // not treated as a collision.
                if (IsDescendantOf(text, button))
                {
                    continue;
                }

                var buttonBounds = BoundsOf(button, page);
                var overlap = Rect.Intersect(label, buttonBounds);
                // Rect.Intersect returns Rect.Empty when there is no overlap or when BoundsOf
                // returned Empty. An overlap of 2 or less on either axis is ignored.
                if (overlap.IsEmpty || overlap.Width <= 2 || overlap.Height <= 2)
                {
                    continue;
                }

                collisions++;
                _allIssues.Add(
                    $"{pageName}: label \"{Shorten(text.Text)}\" menimpa tombol " +
                    $"\"{button.Content}\" ({overlap.Width:F0}x{overlap.Height:F0})");
                // Only the first overlapping button, in visual-tree order, is reported for each
                // label.
                break;
            }
        }

        return collisions;
    }

    /// <summary>
    /// Mencari tepi atas konten terdekat di bawah baris navigasi yang bertumpang mendatar
    /// dengannya, lalu melaporkan bila jaraknya lebih rapat dari batas minimum.
    /// </summary>
    private int AuditNavRowClearance(string pageName)
    {
        const double MinimumGap = 8d;

        var navRow = _overlay.NavRowForAudit;
        var page = _overlay.VisiblePageForAudit;
        var body = _overlay.SurfaceBodyForAudit;
        if (navRow is null || page is null || body is null || navRow.ActualHeight <= 0)
        {
            return 0;
        }

        // The nav row and the content below are both measured relative to the body, so their edges
        // can be compared directly.
        var navBounds = BoundsOf(navRow, body);
        if (navBounds.IsEmpty)
        {
            return 0;
        }

        var nearestContentTop = double.PositiveInfinity;
        var nearestContent = "(tidak ada)";
        foreach (var element in Descendants<FrameworkElement>(page))
        {
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                continue;
            }

            // Canvas, Viewbox, serta isi ScrollViewer dan Viewbox dilewati.
            if (element is Canvas or Viewbox || IsInsideScrollViewer(element, page) ||
                IsInsideViewbox(element, page))
            {
                continue;
            }

            // Elemen yang tidak menggambar apa pun tidak dihitung.
            if (!PaintsInk(element))
            {
                continue;
            }

            var bounds = BoundsOf(element, body);
            // Example with nav bounds Left 0, Right 300, Bottom 40: an element is kept only if
            // Left < 299, Right > 1 and Bottom > 39. It must overlap the row horizontally by more
            // than 1 dp and extend below the row's bottom edge.
            if (bounds.IsEmpty || bounds.Height <= 0 || bounds.Left >= navBounds.Right - 1d ||
                bounds.Right <= navBounds.Left + 1d || bounds.Bottom <= navBounds.Bottom - 1d)
            {
                continue;
            }

            // Keeps the smallest Top. On a tie, the element met first in tree order is kept.
            if (bounds.Top >= nearestContentTop)
            {
                continue;
            }

            nearestContentTop = bounds.Top;
            nearestContent = DescribeElement(element);
        }

        if (double.IsPositiveInfinity(nearestContentTop))
        {
            return 0;
        }

        // The content top can lie above the nav bottom when an element reaches up past the row.
        // The gap is then negative, and the self-test expects such content to count as too close.
        if (!LayoutRules.IsTooClose(navBounds.Bottom, nearestContentTop, MinimumGap))
        {
            return 0;
        }

        var gap = nearestContentTop - navBounds.Bottom;
        _allIssues.Add(
            $"{pageName}: baris navigasi terlalu rapat dengan konten {nearestContent} " +
            $"barisBawah={navBounds.Bottom:F1} kontenAtas={nearestContentTop:F1} " +
            $"jarak={gap:F1} minimum={MinimumGap:F0}");

        // Returns at most 1 per page, describing only the nearest offending element.
        return 1;
    }

    /// <summary>
    /// Returns Rect.Empty when relativeTo is not a visual ancestor. Callers test IsEmpty or rely on
    /// Rect.Intersect returning Empty.
    /// </summary>
    private static Rect BoundsOf(FrameworkElement element, Visual relativeTo)
    {
        try
        {
            return element.TransformToAncestor(relativeTo).TransformBounds(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty;
        }
    }

    /// <summary>
    /// Apakah elemen benar-benar menggambar sesuatu: teks, kontrol, latar, atau bingkai.
    /// </summary>
    private static bool PaintsInk(FrameworkElement element) =>
        element switch
        {
            TextBlock text => !string.IsNullOrEmpty(text.Text),
            Button or TextBox or ListBox or ListBoxItem or ScrollViewer or ToggleButton => true,
            Border border => border.Background is not null || border.BorderBrush is not null,
            Panel panel => panel.Background is not null,
            Shape => true,
            ContentControl => true,
            _ => false,
        };

    /// <summary>
    /// Starts from the element's parent, so an element is never its own descendant. The walk ends
    /// at the top of the visual tree.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject element, DependencyObject ancestor)
    {
        DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
        while (parent is not null)
        {
            if (ReferenceEquals(parent, ancestor))
            {
                return true;
            }

            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        return false;
    }

    /// <summary>
    /// Overflow horizontal murni (tepi kiri/kanan), dengan toleransi 1,5 dp.
    /// </summary>
    private static bool IsHorizontalOverflow(FrameworkElement element, FrameworkElement body)
    {
        // With a 300-wide body, a right edge of 301.5 passes and 301.6 overflows; a left edge of
        // -1.5 passes and -2 overflows. If the transform fails, false is returned, so the caller
        // skips the element.
        try
        {
            var bounds = element.TransformToAncestor(body).TransformBounds(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            return bounds.Right > body.ActualWidth + 1.5 || bounds.Left < -1.5;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool IsClipped(TextBlock text)
    {
        var needed = MeasureNaturalWidth(text);
        return LayoutRules.IsTextClipped(
            text.Text, text.ActualWidth, needed, text.TextTrimming != TextTrimming.None);
    }

    /// <summary>
    /// Lebar alami teks pada ukuran font yang dipakai TextBlock tersebut.
    /// </summary>
    private static double MeasureNaturalWidth(TextBlock text)
    {
        // Only the TextBlock's FontSize is used. Its font family, weight and style are not passed
        // to the measurement.
        return MeasureWidth(text.Text, text.FontSize);
    }

    /// <summary>
    /// Uses pixelsPerDip 1.0 and a fixed typeface. Trailing spaces count toward the width. If the
    /// FormattedText constructor throws ArgumentException, the width is 0.
    /// </summary>
    private static double MeasureWidth(string value, double fontSizeDip)
    {
        try
        {
            return new FormattedText(
                value,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Variable Text, Segoe UI"),
                fontSizeDip,
                Brushes.White,
                1.0).WidthIncludingTrailingWhitespace;
        }
        catch (ArgumentException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Berjalan ke atas sampai bertemu ScrollViewer. Elemen di dalamnya memang sengaja
    /// tidak dipaksa masuk kotak, jadi dikecualikan dari pemeriksaan overflow.
    /// </summary>
    private static bool IsInsideScrollViewer(DependencyObject element, DependencyObject root)
    {
        // The check starts with the element itself, so a ScrollViewer counts as inside itself. The
        // root is never tested, because the loop stops when it reaches it.
        var parent = element;
        while (parent is not null && !ReferenceEquals(parent, root))
        {
            if (parent is ScrollViewer)
            {
                return true;
            }

            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        return false;
    }

    /// <summary>
    /// Berjalan ke atas sampai bertemu Viewbox. Isinya diskalakan, jadi dikecualikan dari
    /// pemeriksaan jarak baris navigasi.
    /// </summary>
    private static bool IsInsideViewbox(DependencyObject element, DependencyObject root)
    {
        // Same walk as IsInsideScrollViewer: the element itself is included and the root is
        // excluded.
        var parent = element;
        while (parent is not null && !ReferenceEquals(parent, root))
        {
            if (parent is Viewbox)
            {
                return true;
            }
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        return false;
    }

    private static string DescribeElement(FrameworkElement element)
    {
        return element switch
        {
            TextBlock text => $"\"{Shorten(text.Text)}\"",
            Button button => $"tombol \"{button.Content}\"",
            Border => "border",
            _ => element.GetType().Name,
        };
    }

    private static string Shorten(string value)
    {
        // Line breaks become spaces first. A 34-character string stays as it is; a 50-character
        // string becomes its first 31 characters plus "...", which is 34 characters.
        var single = value.Replace('\n', ' ').Replace('\r', ' ');
        return single.Length <= 34 ? single : single[..31] + "...";
    }

    /// <summary>
    /// Depth-first, pre-order walk that excludes the root. It keeps descending below a match, so
    /// nested matches are yielded too. The walk is lazy, so the tree is read while the caller
    /// enumerates.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in Descendants<T>(child))
            {
                yield return nested;
            }
        }
    }
}
