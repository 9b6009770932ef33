/*
 * Builds a narrow, multi-page PDF duty report from a list of trips and per-day tachograph records,
 * and writes it to a file. Save adds up the totals and collects rule deviations through
 * GetDeviations and GetSplitBreakProgress. It sends every line through a ReportWriter, which keeps
 * a vertical cursor, wraps text to the page width, and starts a new page whenever the next line
 * would cross the bottom margin. Each new page gets a heading and the logo, which
 * CreateWatermarkLogo fades once per report. The header must be written first, because it creates
 * the first page that the wrapping code measures against.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;

namespace Quasarel.Telemetry.Agent;

internal static class TachographPdfExporter
{
    /// <summary>
    /// Writes the sections in a fixed order: header, totals, deviations, days with their breaks,
    /// then trips, with days and trips listed newest first. The document, logo stream and image are
    /// disposed when the method returns, so the PDF is saved inside it.
    /// </summary>
    public static void Save(
        string path,
        string driverName,
        string periodName,
        IReadOnlyList<PortalTripResponse> trips,
        IReadOnlyList<DriverTachographDayResponse> days)
    {
        using var document = new PdfDocument();
        using var logoStream = CreateWatermarkLogo();
        using var logo = XImage.FromStream(logoStream);
        var report = new ReportWriter(document, logo);

        report.WriteHeader(driverName, periodName);
        var drivingSeconds = days.Sum(day => day.DrivingSeconds);
        // Working time is driving plus availability; breaks are not included. For example, 8 h
        // driving and 1 h availability give 9 h of work.
        var workSeconds = days.Sum(day => day.DrivingSeconds + day.AvailabilitySeconds);
        var breakSeconds = days.Sum(day => day.BreakSeconds);
        report.WriteSection("ÜBERSICHT");
        report.WriteLine($"{trips.Count} Touren · {FormatDuration(drivingSeconds)} Lenkzeit");
        report.WriteLine($"Arbeit {FormatDuration(workSeconds)} · Pause {FormatDuration(breakSeconds)}");
        // A trip without a distance counts as 0 km in this total but shows "--" in the tour list
        // below.
        report.WriteLine($"Strecke {trips.Sum(trip => trip.DrivenDistanceKm ?? 0):N1} km");
        report.WriteSeparator();

        report.WriteSection("AUFFÄLLIGKEITEN");
        var deviations = GetDeviations(days);
        if (deviations.Count == 0)
        {
            report.WriteLine("Keine Abweichungen erkannt.");
        }
        else
        {
            foreach (var deviation in deviations)
            {
                report.WriteWrapped($"{deviation.DutyDate:dd.MM.yy}: {deviation.Description}");
            }
        }

        report.WriteWrapped("Tages- und Wochenruhe sowie Ausgleich werden nicht bewertet, da Offline-Zeit außerhalb aktiver ETS2-/ATS-Telemetrie nicht erfasst wird.");
        report.WriteSeparator();

        report.WriteSection("FAHRTAGE / PAUSEN");
        foreach (var day in days.OrderByDescending(day => day.DutyDate))
        {
            report.WriteWrapped(
                $"{day.DutyDate:dd.MM.yy} · L {FormatDuration(day.DrivingSeconds)} · " +
                $"A {FormatDuration(day.DrivingSeconds + day.AvailabilitySeconds)} · " +
                $"P {FormatDuration(day.BreakSeconds)}",
                report.SmallBoldFont);

            if (!string.IsNullOrWhiteSpace(day.TruckPlate))
            {
                report.WriteLine("Kennzeichen: " + day.TruckPlate);
            }

            // A null break list is treated as empty. Breaks print in start order under their day
            // line.
            foreach (var breakEvent in (day.BreakEvents ?? []).OrderBy(item => item.StartedUtc))
            {
                report.WriteWrapped(
                    $"Pause {TelemetryFormatting.FormatBerlinTime(breakEvent.StartedUtc)}–" +
                    $"{TelemetryFormatting.FormatBerlinTime(breakEvent.EndedUtc)} · " +
                    $"{FormatDuration(breakEvent.SystemSeconds)}");
            }
        }

        report.WriteSeparator();
        report.WriteSection("ABGEGEBENE TOUREN");
        if (trips.Count == 0)
        {
            report.WriteLine("Keine Touren im Zeitraum.");
        }

        // When the trip list is empty, the placeholder above is the only content and this loop
        // draws nothing.
        foreach (var trip in trips.OrderByDescending(trip => trip.EndedUtc))
        {
            report.WriteWrapped(
                $"{trip.DeliveryTimestampText} · {trip.SourceCity} → {trip.DestinationCity}",
                report.SmallBoldFont);
            report.WriteWrapped(
                $"{trip.Cargo} · {trip.CargoMassText} · {(trip.DrivenDistanceKm is { } distance ? $"{distance:N1} km" : "--")}");
            report.WriteWrapped(
                $"Fahrt {trip.DrivingTimeText} · Ø {trip.AverageSpeedText} · " +
                $"Max. {trip.MaximumSpeedText}");
            report.WriteLine("Land: " + trip.TruckCountryText);
        }

        // Releases the last page's drawing surface before the document is written. The writer is
        // not disposed anywhere else.
        report.Dispose();
        document.Save(path);
    }

    /// <summary>
    /// Returns a PNG stream positioned at 0 so that XImage.FromStream reads it from the start; the
    /// caller owns the stream. A missing resource throws IOException, which ends the export before
    /// any page is drawn.
    /// </summary>
    private static MemoryStream CreateWatermarkLogo()
    {
        var resource = Application.GetResourceStream(new("pack://application:,,,/Assets/PulseLogo.PNG", UriKind.Absolute));
        if (resource is null)
        {
            throw new IOException("Das eingebettete QUASAREL-Logo wurde nicht gefunden.");
        }

        using var stream = resource.Stream;
        using var source = new System.Drawing.Bitmap(stream);
        // The source is stretched to 320 by 320 pixels whatever its aspect ratio. The canvas is
        // cleared to transparent so that any area the draw does not cover stays see-through.
        using var transparentLogo = new System.Drawing.Bitmap(320, 320, PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(transparentLogo))
        using (var attributes = new ImageAttributes())
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            // Matrix33 scales each pixel's alpha to 12 percent while keeping its colour, so a
            // fully opaque pixel ends with an alpha of about 31 out of 255.
            var colorMatrix = new ColorMatrix
            {
                // Keep the original gradient but blend it subtly with the white PDF.
                Matrix33 = 0.12f
            };

            attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            graphics.DrawImage(
                source,
                new System.Drawing.Rectangle(0, 0, transparentLogo.Width, transparentLogo.Height),
                0,
                0,
                source.Width,
                source.Height,
                System.Drawing.GraphicsUnit.Pixel,
                attributes);
        }

        var outputStream = new MemoryStream();
        transparentLogo.Save(outputStream, ImageFormat.Png);
        outputStream.Position = 0;
        return outputStream;
    }

    /// <summary>
    /// Runs the day, week, break and split-break checks, then drops duplicates and sorts by date;
    /// the record's value equality makes Distinct compare date and text. Each limit has one second
    /// of slack: a day with 36000.5 driving seconds passes the 10-hour check, while 36001.5 fails
    /// it.
    /// </summary>
    private static List<TachographDeviation> GetDeviations(IReadOnlyList<DriverTachographDayResponse> days)
    {
        var deviations = new List<TachographDeviation>();

        foreach (var day in days)
        {
            if (day.DrivingSeconds > ExtendedDailyDrivingSeconds + 1)
            {
                deviations.Add(new(
                    day.DutyDate,
                    "Tageslenkzeit über 10 Stunden (" + FormatDuration(day.DrivingSeconds) + ")."));
            }

            if (day.DrivingSinceLastBreakSeconds > DrivingBreakLimitSeconds + 1)
            {
                deviations.Add(new(
                    day.DutyDate,
                    "Die Lenkzeit seit der letzten ausreichenden Pause überschreitet 4,5 Stunden."));
            }
        }

        // Weeks run Monday to Sunday. A day counts as extended only if it is above 9 hours plus
        // the slack and at most exactly 10 hours; longer days are already reported above. The
        // third and every later extended day in a week, taken in date order, is flagged: extended
        // days on Monday, Tuesday, Thursday and Friday flag Thursday and Friday.
        var weeks = days.GroupBy(day => GetWeekStart(day.DutyDate));
        foreach (var week in weeks)
        {
            foreach (var day in week
                .Where(day => day.DrivingSeconds > StandardDailyDrivingSeconds + 1
                              && day.DrivingSeconds <= ExtendedDailyDrivingSeconds)
                .OrderBy(day => day.DutyDate)
                .ToArray()
                .Skip(2))
            {
                deviations.Add(new(
                    day.DutyDate,
                    "Mehr als zwei Tage mit verlängerter Lenkzeit über 9 Stunden in dieser Woche."));
            }
        }

        // Pairs each break with its day so that a finding keeps that day's date. The start-time
        // order only decides the order in which findings are added, since they are sorted again at
        // the end.
        var breaks = days
            .SelectMany(day => (day.BreakEvents ?? []).Select(breakEvent => (Day: day, Break: breakEvent)))
            .OrderBy(item => item.Break.StartedUtc)
            .ToArray();
        foreach (var item in breaks)
        {
            // Two breaks on one day that both exceed the limit produce identical records, and
            // Distinct collapses them into one line.
            if (item.Break.DrivingBeforeSeconds > DrivingBreakLimitSeconds + 1)
            {
                deviations.Add(new(
                    item.Day.DutyDate,
                    "Die Lenkzeit überschritt 4,5 Stunden, bevor eine ausreichende Pause begann."));
            }
        }

        var splitProgress = GetSplitBreakProgress(breaks.Select(item => item.Break));
        // Adds a deviation when a split break is still incomplete after the last recorded break,
        // or when the newest day reports its first split part as taken. The finding is dated on
        // the latest duty date.
        if (splitProgress > 0 || (days.OrderByDescending(day => day.DutyDate).FirstOrDefault()?.FirstSplitBreakTaken ?? false))
        {
            // Max on an empty list would throw, so the finding is added only when days exist.
            if (days.Count > 0)
            {
                deviations.Add(new(
                    days.Max(day => day.DutyDate),
                    "Eine begonnene aufgeteilte 45-Minuten-Pause ist noch nicht vollständig aufgezeichnet."));
            }
        }

        return deviations
            .Distinct()
            .OrderBy(deviation => deviation.DutyDate)
            .ToList();
    }

    /// <summary>
    /// Replays the breaks in start order and returns the seconds collected toward a 45-minute break
    /// that is not yet finished, or 0. A break of 45 minutes or more resets the count, and a break
    /// under 15 minutes is ignored. Any other break is added, and the count resets once it reaches
    /// 45 minutes. Example: 15 minutes then 30 minutes gives 900, then 2700, which resets to 0; a
    /// lone 20-minute break returns 1200.
    /// </summary>
    private static double GetSplitBreakProgress(IEnumerable<TachographBreakEvent> breakEvents)
    {
        var orderedBreaks = breakEvents.OrderBy(item => item.StartedUtc).ToArray();
        double pendingSplitBreakSeconds = 0;

        for (var index = 0; index < orderedBreaks.Length; index++)
        {
            var breakEvent = orderedBreaks[index];
            var combinedSeconds = breakEvent.SystemSeconds;
            var combinedEnd = breakEvent.EndedUtc;

            // Recording gaps can split one continuous truck break into touching
            // samples. Count those portions as one actual break for progress.
            while (index + 1 < orderedBreaks.Length
                && orderedBreaks[index + 1].StartedUtc == combinedEnd)
            {
                var continuingBreak = orderedBreaks[++index];
                combinedSeconds += continuingBreak.SystemSeconds;
                combinedEnd = continuingBreak.EndedUtc;
            }

            if (combinedSeconds >= FullBreakSeconds)
            {
                pendingSplitBreakSeconds = 0;
                continue;
            }

            if (combinedSeconds < MinimumSplitBreakSeconds)
            {
                continue;
            }

            // A second split part is credited as if its first part had already been taken. With no
            // RequiredBreakSeconds the target is 1800, so the count is raised to at least 900. A
            // 30-minute second part then adds 1800, reaching 2700 and resetting to 0.
            if (breakEvent.IsSecondSplitPart)
            {
                var firstPartTarget = breakEvent.RequiredBreakSeconds > 0
                    ? breakEvent.RequiredBreakSeconds
                    : FullBreakSeconds - MinimumSplitBreakSeconds;
                pendingSplitBreakSeconds = Math.Max(
                    pendingSplitBreakSeconds,
                    FullBreakSeconds - firstPartTarget);
            }

            pendingSplitBreakSeconds += combinedSeconds;
            if (pendingSplitBreakSeconds >= FullBreakSeconds)
            {
                pendingSplitBreakSeconds = 0;
            }
        }

        return pendingSplitBreakSeconds;
    }

    private static DateOnly GetWeekStart(DateOnly date)
    {
        // DayOfWeek numbers Sunday as 0, so adding 6 and taking modulo 7 gives the days back to
        // Monday: Sunday gives 6, Wednesday gives 2.
        var daysSinceMonday = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-daysSinceMonday);
    }

    private static string FormatDuration(double seconds)
    {
        return TelemetryFormatting.FormatTachographDuration(seconds);
    }

    /// <summary>
    /// The limits are held in seconds so they compare directly with the day and break fields.
    /// </summary>
    private static readonly double DrivingBreakLimitSeconds = TimeSpan.FromHours(4.5).TotalSeconds;
    private static readonly double FullBreakSeconds = TimeSpan.FromMinutes(45).TotalSeconds;
    private static readonly double MinimumSplitBreakSeconds = TimeSpan.FromMinutes(15).TotalSeconds;
    private static readonly double StandardDailyDrivingSeconds = TimeSpan.FromHours(9).TotalSeconds;
    private static readonly double ExtendedDailyDrivingSeconds = TimeSpan.FromHours(10).TotalSeconds;

    private sealed record TachographDeviation(DateOnly DutyDate, string Description);

    /// <summary>
    /// Draws onto the current page through one XGraphics at a time. _y is the top of the next line,
    /// in points from the top of the page. Dispose only releases the current graphics; the document
    /// belongs to the caller.
    /// </summary>
    private sealed class ReportWriter : IDisposable
    {
        private readonly PdfDocument _document;
        private readonly XImage _logo;
        private const double Margin = 11;
        private const double LineHeight = 9;
        private const double LogoSize = 42;
        private XGraphics? _graphics;
        private PdfPage? _page;
        private double _y;

        public ReportWriter(PdfDocument document, XImage logo)
        {
            _document = document;
            _logo = logo;
            SectionFont = new XFont("Arial", 7.8, XFontStyleEx.Bold);
            BodyFont = new XFont("Arial", 7.1, XFontStyleEx.Regular);
            SmallBoldFont = new XFont("Arial", 7.1, XFontStyleEx.Bold);
        }

        public XFont SectionFont { get; }
        public XFont BodyFont { get; }
        public XFont SmallBoldFont { get; }

        /// <summary>
        /// Must be called first, since it creates the page that Wrap measures against.
        /// </summary>
        public void WriteHeader(string driverName, string periodName)
        {
            EnsurePage();
            WriteLine("Fahrer: " + driverName, SmallBoldFont);
            WriteLine(
                "Zeitraum: " + periodName + " · Erstellt: " + TelemetryFormatting.FormatBerlinDateTime(DateTimeOffset.UtcNow));
            WriteSeparator();
        }

        public void WriteSection(string value)
        {
            // Headings get 2 extra points of space above them.
            EnsureSpace(Margin);
            _y += 2;
            WriteWrapped(value, SectionFont);
        }

        public void WriteLine(string value, XFont? font = null)
        {
            WriteWrapped(value, font ?? BodyFont);
        }

        /// <summary>
        /// Wrap is lazy and reads _page and _graphics at each step. A page must therefore exist
        /// before the first line, and a page break taken inside this loop is picked up for the
        /// remaining lines. An empty or all-space string draws nothing.
        /// </summary>
        public void WriteWrapped(string value, XFont? font = null)
        {
            font ??= BodyFont;
            foreach (var line in Wrap(value, font))
            {
                EnsureSpace(LineHeight);
                _graphics!.DrawString(line, font, XBrushes.Black, new XRect(
                    Margin,
                    _y,
                    _page!.Width.Point - Margin * 2,
                    LineHeight), XStringFormats.TopLeft);
                _y += LineHeight;
            }
        }

        public void WriteSeparator()
        {
            // Reserves 8 points: 3 above the grey rule and 5 below it.
            EnsureSpace(8);
            _y += 3;
            _graphics!.DrawLine(XPens.LightGray, Margin, _y, _page!.Width.Point - Margin, _y);
            _y += 5;
        }

        public void Dispose()
        {
            _graphics?.Dispose();
        }

        private void EnsurePage()
        {
            if (_page is not null)
            {
                return;
            }

            AddPage();
        }

        private void EnsureSpace(double height)
        {
            EnsurePage();
            // The bottom margin equals the side margin. A line that does not fit in the free space
            // goes to a fresh page.
            if (_y + height > _page!.Height.Point - Margin)
            {
                AddPage();
            }
        }

        /// <summary>
        /// Pages are 80 mm by 200 mm, about 227 by 567 points. The previous graphics is disposed
        /// before the new page gets its own. The cursor restarts at 54 points, just below the logo,
        /// which spans 7 to 49.
        /// </summary>
        private void AddPage()
        {
            _graphics?.Dispose();

            _page = _document.AddPage();
            _page.Width = XUnit.FromMillimeter(80);
            _page.Height = XUnit.FromMillimeter(200);
            _graphics = XGraphics.FromPdfPage(_page);

            _graphics.DrawImage(_logo, Margin, 7, LogoSize, LogoSize);
            var textLeft = Margin + LogoSize + 4;
            var textMaximumWidth = _page.Width.Point - Margin - textLeft;
            _graphics.DrawString(
                "QUASAREL FAHRTENSCHREIBER",
                new XFont("Arial", 8.2, XFontStyleEx.Bold),
                XBrushes.Black,
                new XRect(textLeft, 16, textMaximumWidth, Margin),
                XStringFormats.TopLeft);
            _graphics.DrawString(
                "INTERNE SIMULATION",
                new XFont("Arial", 6.5, XFontStyleEx.Bold),
                XBrushes.DimGray,
                new XRect(textLeft, 28, textMaximumWidth, LineHeight),
                XStringFormats.TopLeft);
            _y = 54;
        }

        /// <summary>
        /// Wraps greedily, fitting as many words on a line as the page width allows. A word wider
        /// than the line is split character by character. The first character of a line is always
        /// kept, even if it alone is too wide, so the loop always moves forward. Runs of spaces
        /// collapse to single spaces.
        /// </summary>
        private IEnumerable<string> Wrap(string value, XFont font)
        {
            var maximumWidth = _page!.Width.Point - Margin * 2;
            var current = string.Empty;
            foreach (var word in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (_graphics!.MeasureString(candidate, font).Width <= maximumWidth)
                {
                    current = candidate;
                    continue;
                }

                if (current.Length > 0)
                {
                    yield return current;
                    current = string.Empty;
                }

                foreach (var character in word)
                {
                    var next = current + character;
                    if (current.Length > 0 && _graphics!.MeasureString(next, font).Width > maximumWidth)
                    {
                        yield return current;
                        current = character.ToString();
                    }
                    else
                    {
                        current = next;
                    }
                }
            }

            if (current.Length > 0)
            {
                yield return current;
            }
        }
    }
}
