/*
 * Turns a captured crew-paperwork document into the bytes and page count of a letter-size PDF.
 * Render runs three passes over the same document. First it counts the rows the tables will need,
 * then it runs every string through the glyph-coverage check, and only then does it build a
 * MigraDoc document section by section. A per-document Context carries the document, the
 * equipment-name lookup, the font used for coverage checks and the cancellation token. Context
 * also keeps a running row count shared by every table. The laid-out result is then checked
 * against the page and byte limits, and each failure is raised as a CrewPaperworkRenderException
 * carrying a short string code.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Paperwork;

/// <summary>
/// Renders the immutable crew-paperwork observation to letter-size PDF text, within fixed
/// row, page and byte limits. The MigraDoc/PDFsharp stack materializes the complete document
/// and output stream in memory; this is not a streaming PDF backend.
/// </summary>
internal static class CrewPaperworkPdfRenderer
{
    /// <summary>
    /// Caps the rows counted for the manifest, stop, switchlist, order and destination-group
    /// tables. Header rows and key/value rows are not counted. The limit is checked once against an
    /// up-front estimate and again as Context.Row emits each row.
    /// </summary>
    internal const int MaxWorkRows = 5_000;
    /// <summary>
    /// Checked only after MigraDoc has laid out the whole document, because the page count is not
    /// known before then.
    /// </summary>
    internal const int MaxPages = 128;
    /// <summary>
    /// This is 16 MiB (2^24 bytes), compared against the fully serialized PDF.
    /// </summary>
    internal const int MaxBytes = 16_777_216;

    private const double MarginInches = 0.55; // at least half an inch on every page edge
    /// <summary>
    /// KeyTable splits this width into 1.90 and 5.50. Every other table passes literal widths that
    /// also add up to 7.4, for example the switchlist's 0.45+0.45+1.10+3.20+1.40+0.80.
    /// </summary>
    private const double ContentWidthInches = 7.4; // 8.5 - 2 * 0.55; keeps the table inside the margin

    /// <summary>
    /// A static constructor runs once per process, before the first use of this class. Because
    /// GlobalFontSettings is a static PDFsharp setting, the resolver assigned here applies to every
    /// PDFsharp font lookup in the process, not just to this renderer.
    /// </summary>
    static CrewPaperworkPdfRenderer()
    {
        GlobalFontSettings.FontResolver = CrewPaperworkFontResolver.Instance;
    }

    /// <summary>
    /// Builds the PDF from a captured document only. No simulation or session access; throws
    /// <see cref="CrewPaperworkRenderException"/> with a stable code for that validation.
    /// </summary>
    internal static CrewPaperworkPdf Render(
        CrewPaperworkDocument document,
        CancellationToken cancellationToken = default)
    {
        // A null document throws ArgumentNullException rather than a CrewPaperworkRenderException,
        // so callers see two kinds of failure.
        ArgumentNullException.ThrowIfNull(document);
        CheckCancel(cancellationToken);

        // This XFont is used only by Context.T for coverage checks; the document's own styles are
        // set separately in ApplyFonts. Building it goes through the font resolver set in the
        // static constructor.
        var font = new XFont("Noto Sans", 9);
        var ctx = new Context(document, new CrewPaperworkEquipmentNames(document), font, cancellationToken);
        // The counting and validation passes run before any MigraDoc object exists, so an
        // oversized or uncovered document fails early and cheaply.
        CountWorkRows(ctx);
        Validate(ctx);
        CheckCancel(cancellationToken);

        // Build calls T on every string again as it writes it, and Context.Row enforces the row
        // limit on rows actually emitted.
        var packet = Build(ctx);
        CheckCancel(cancellationToken);
        // Unicode text encoding, so every glyph the coverage check admitted is written as itself.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = packet };
        // Layout and PDF generation happen inside this single call, which takes no token, so
        // cancellation can only be observed before and after it.
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        try
        {
            CheckCancel(cancellationToken);
            var pages = pdf.PageCount;
            if (pages > MaxPages)
            {
                throw new CrewPaperworkRenderException("paperwork_page_limit");
            }
            // Saving with closeStream false keeps the MemoryStream open, so ToArray can still read
            // it after the save returns. The byte-limit check runs on that finished array.
            using var stream = new MemoryStream();
            pdf.Save(stream, closeStream: false);
            var bytes = stream.ToArray();
            if (bytes.Length > MaxBytes)
            {
                throw new CrewPaperworkRenderException("paperwork_size_limit");
            }
            CheckCancel(cancellationToken);
            return new CrewPaperworkPdf(bytes, pages);
        }
        finally
        {
            // The PDF is disposed on every path, including the limit and cancellation throws
            // above. It is not disposed if RenderDocument itself throws, because that happens
            // before the try block.
            pdf.Dispose();
        }
    }

    /// <summary>
    /// Throws the same "paperwork_cancelled" code as Context.Cancel, so callers cannot tell which
    /// pass was interrupted.
    /// </summary>
    private static void CheckCancel(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            throw new CrewPaperworkRenderException("paperwork_cancelled");
        }
    }

    /// <summary>
    /// Estimates table rows as: one per actual equipment item and one per stop. Each freight order
    /// costs one plus its cars, and each destination group costs one plus its cars. Yardmaster
    /// target items, observed items and requested cars cost one each. Example: two orders with
    /// three and zero cars cost (1+3)+(1+0)=5.
    /// </summary>
    private static void CountWorkRows(Context ctx)
    {
        ctx.Cancel();
        var total = 0;
        total += Len(ctx.Document.ActualEquipment);
        total += Len(Stops(ctx.Document));
        var freight = ctx.Document.Conductor?.Freight;
        if (freight != null)
        {
            foreach (var progress in Arr(freight.Orders))
            {
                ctx.Cancel();
                total += 1 + Len(progress.Order.CarIds);
            }
        }
        var yardmaster = ctx.Document.Yardmaster;
        if (yardmaster != null)
        {
            total += Len(yardmaster.TargetEquipment);
            total += Len(yardmaster.ActualEquipment);
            total += Len(yardmaster.Plan.CarIds);
            var plan = yardmaster.Plan.Build;
            // When Build is null, `?.` yields null and `?? default` substitutes a default
            // ImmutableArray, which Arr then turns into an empty one.
            foreach (var block in Arr(plan?.Blocks ?? default))
            {
                ctx.Cancel();
                total += 1 + Len(block.CarIds);
            }
        }
        // The comparison is strict, so exactly 5,000 estimated rows still passes.
        if (total > MaxWorkRows)
        {
            throw new CrewPaperworkRenderException("paperwork_row_limit");
        }
    }


    /// <summary>
    /// Pushes every string the build pass will print through Context.T. An uncovered character then
    /// fails before any layout starts. It also checks fields such as CatalogEquipment and
    /// ConsistSha256 that no section prints.
    /// </summary>
    private static void Validate(Context ctx)
    {
        var d = ctx.Document;
        ctx.T(d.Mode);
        ctx.T(d.LayoutName);
        ctx.T(d.SessionStatus);
        var e = d.Engineer;
        ctx.T(e.ScheduleName);
        ctx.T(e.Briefing);
        ctx.T(e.Stage);
        ctx.T(e.Reason);
        foreach (var note in Arr(e.Notes))
        {
            ctx.T(note);
        }
        foreach (var stop in Arr(Stops(d)))
        {
            ctx.T(stop.Name);
        }
        foreach (var item in Arr(d.ActualEquipment))
        {
            ValidateEquipment(ctx, item);
        }
        foreach (var item in Arr(d.CatalogEquipment))
        {
            ValidateEquipment(ctx, item);
        }
        var conductor = d.Conductor;
        if (conductor != null)
        {
            ctx.T(conductor.Stage);
            ctx.T(conductor.HoldText);
            ctx.T(conductor.Reason);
            ctx.T(conductor.ConsistSha256);
            foreach (var item in Arr(conductor.Equipment))
            {
                ValidateEquipment(ctx, item);
            }
            foreach (var stop in Arr(conductor.Stops))
            {
                ctx.T(stop.Name);
            }
            var freight = conductor.Freight;
            if (freight != null)
            {
                foreach (var progress in Arr(freight.Orders))
                {
                    ctx.Cancel();
                    ctx.T(progress.Order.Action);
                    ctx.T(progress.Order.Instructions);
                    foreach (var car in Arr(progress.Order.CarIds))
                    {
                        // The label is checked exactly as Names.Label will return it during the
                        // build, not just the raw car id.
                        ctx.T(ctx.Names.Label(car));
                    }
                }
            }
        }
        var yardmaster = d.Yardmaster;
        if (yardmaster != null)
        {
            ctx.T(yardmaster.Stage);
            ctx.T(yardmaster.Reason);
            foreach (var item in Arr(yardmaster.TargetEquipment))
            {
                ValidateEquipment(ctx, item);
            }
            foreach (var item in Arr(yardmaster.ActualEquipment))
            {
                ValidateEquipment(ctx, item);
            }
            foreach (var car in Arr(yardmaster.Plan.CarIds))
            {
                ctx.T(ctx.Names.Label(car));
            }
            var plan = yardmaster.Plan.Build;
            if (plan != null)
            {
                foreach (var block in Arr(plan.Blocks))
                {
                    ctx.Cancel();
                    foreach (var car in Arr(block.CarIds))
                    {
                        ctx.T(ctx.Names.Label(car));
                    }
                }
                // These checks cover all list entries, including blank ones that JoinList later
                // drops.
                foreach (var type in Arr(plan.Limits.AllowedCarTypes))
                {
                    ctx.T(type);
                }
                foreach (var road in Arr(plan.Limits.AllowedRoadNames))
                {
                    ctx.T(road);
                }
            }
        }
    }

    /// <summary>
    /// Format(item) is checked as well because PowerSummary prints that composed text in the
    /// opening's "power" line.
    /// </summary>
    private static void ValidateEquipment(Context ctx, SimulationConductorEquipment item)
    {
        ctx.T(item.Name);
        ctx.T(item.RoadName);
        ctx.T(item.RoadNumber);
        ctx.T(item.RollingStockType);
        ctx.T(CrewPaperworkEquipmentNames.Format(item));
    }

    /// <summary>
    /// Builds the MigraDoc document with a single section. The section order set below is the
    /// reading order of the packet.
    /// </summary>
    private static Document Build(Context ctx)
    {
        var packet = new Document {
            Info = { Title = ctx.T("Crew paperwork"), Subject = ctx.Id(ctx.Document.DocumentId) },
        };
        ApplyFonts(packet);

        // Working on a clone leaves the document's DefaultPageSetup untouched; the clone is
        // assigned only to this section.
        var page = packet.DefaultPageSetup.Clone();
        page.PageFormat = PageFormat.Letter;
        page.PageWidth = Unit.FromInch(8.5);
        page.PageHeight = Unit.FromInch(11);
        page.Orientation = Orientation.Portrait;
        page.LeftMargin = Unit.FromInch(MarginInches);
        page.RightMargin = Unit.FromInch(MarginInches);
        // The header starts 0.32in below the top edge and the body at 0.90in, which leaves the
        // header's title, meta and rule paragraphs about 0.58in.
        page.TopMargin = Unit.FromInch(0.90);  // header band + gap, at least 0.5in
        page.BottomMargin = Unit.FromInch(0.70); // footer band + gap, at least 0.5in
        page.HeaderDistance = Unit.FromInch(0.32);
        page.FooterDistance = Unit.FromInch(0.28);

        var section = packet.AddSection();
        section.PageSetup = page;
        // Numbering from 1 is what the header and footer page fields print.
        section.PageSetup.StartingNumber = 1;

        // The header and footer are added first, but they appear on every page whatever the body
        // order. Support identity comes last, after all work sections.
        AddHeaderFooter(section, ctx);
        AddOpening(section, ctx);
        AddManifest(section, ctx);
        AddCrewAndTrip(section, ctx);
        AddSwitchlist(section, ctx);
        AddYardmaster(section, ctx);
        AddSupportIdentity(section, ctx);
        return packet;
    }

    /// <summary>
    /// Forces every style in the collection to Noto Sans in black, so no style can name a face
    /// other than the one the coverage checks use.
    /// </summary>
    private static void ApplyFonts(Document packet)
    {
        foreach (DocumentObject object_ in packet.Styles)
        {
            if (object_ is not Style style)
            {
                continue;
            }
            style.Font.Name = "Noto Sans";
            style.Font.Color = Colors.Black;
        }
        // Only Normal is resized. Its 8.5pt single spacing with no space after is what untouched
        // paragraphs inherit.
        var normal = packet.Styles["Normal"] ?? throw new CrewPaperworkRenderException("paperwork_font_missing");
        normal.Font.Size = Unit.FromPoint(8.5);
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Single;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(0);
    }

    /// <summary>
    /// Fills the primary header and footer that repeat on each page. The page and page-count fields
    /// are filled in by MigraDoc at render time, so they need no row or page bookkeeping here.
    /// </summary>
    private static void AddHeaderFooter(Section section, Context ctx)
    {
        var header = section.Headers.Primary;
        var title = header.AddParagraph();
        title.Format.Font.Size = Unit.FromPoint(8);
        title.Format.Font.Bold = true;
        title.AddText(ctx.T("Crew paperwork  "));
        title.AddText(ctx.Id(ctx.Document.DocumentId));
        var meta = header.AddParagraph();
        meta.Format.Font.Size = Unit.FromPoint(8);
        // A blank layout name prints as "Layout unnamed", while a blank mode prints as nothing,
        // unlike Blank's "-".
        meta.AddText(ctx.T(Trim(ctx.Document.LayoutName).Length == 0 ? "Layout unnamed" : Trim(ctx.Document.LayoutName)));
        meta.AddText(ctx.T("  "));
        meta.AddText(ctx.T(Trim(ctx.Document.Mode)));
        meta.AddText(ctx.T("  Page "));
        meta.AddPageField();
        meta.AddText(ctx.T(" of "));
        meta.AddNumPagesField();
        // An empty paragraph with only a bottom border draws the rule under the header lines.
        var rule = header.AddParagraph();
        rule.Format.Borders.Bottom.Width = Unit.FromPoint(0.6);
        rule.Format.Borders.Bottom.Color = Colors.Black;
        rule.Format.SpaceAfter = Unit.FromPoint(2);

        // The two footer lines are one paragraph, the packet line under the note: the footer's
        // paragraphs are laid out at one place, so as two paragraphs they printed over each other.
        var footer = section.Footers.Primary;
        var foot = footer.AddParagraph();
        foot.Format.Font.Size = Unit.FromPoint(7);
        foot.AddText(ctx.T("Observation as of capture. Grants no movement authority. Completing marks on paper does not complete runtime work."));
        foot.AddLineBreak();
        foot.AddText(ctx.T("Packet "));
        foot.AddText(ctx.Id(ctx.Document.DocumentId));
        foot.AddText(ctx.T("  Page "));
        foot.AddPageField();
        foot.AddText(ctx.T(" of "));
        foot.AddNumPagesField();
    }

    /// <summary>
    /// Writes the title block: the schedule name or a fallback, a summary line, the stage/leg/power
    /// line, the standing notice, and a shaded stamp when the status reads as historical.
    /// </summary>
    private static void AddOpening(Section section, Context ctx)
    {
        var d = ctx.Document;
        var e = d.Engineer;
        var scheduleTitle = Trim(e.ScheduleName);
        var title = section.AddParagraph(
            ctx.T(scheduleTitle.Length == 0 ? "Crew paperwork" : scheduleTitle));
        title.Format.Font.Size = Unit.FromPoint(14);
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(2);

        var subtitle = section.AddParagraph(ctx.T(
            (Trim(d.LayoutName).Length == 0 ? "Layout unnamed" : Trim(d.LayoutName)) + "  " +
            Blank(d.Mode) + "  captured " + FormatUtc(d.CapturedAtUtc) + "  " + Blank(d.SessionStatus)));
        subtitle.Format.Font.Size = Unit.FromPoint(9);
        subtitle.Format.SpaceAfter = Unit.FromPoint(2);

        var nav = section.AddParagraph(ctx.T(
            "Stage " + Blank(e.Stage) + "  leg " + e.LegIndex.ToString(CultureInfo.InvariantCulture) +
            " of " + e.LegCount.ToString(CultureInfo.InvariantCulture) + "  power " + PowerSummary(ctx)));
        nav.Format.Font.Size = Unit.FromPoint(8.5);
        nav.Format.SpaceAfter = Unit.FromPoint(4);

        Note(
            section,
            ctx,
            "Observation as of capture. Grants no movement authority. Completing marks on paper does not complete runtime work.");

        if (IsHistorical(d.SessionStatus))
        {
            var stamp = section.AddParagraph(ctx.T(
                "Historical observation. This packet records an ended or recovery session. It does not restore authority or resume hardware ownership."));
            stamp.Format.Font.Bold = true;
            stamp.Format.Font.Size = Unit.FromPoint(9);
            stamp.Format.SpaceBefore = Unit.FromPoint(2);
            stamp.Format.SpaceAfter = Unit.FromPoint(6);
            stamp.Format.Shading.Color = Colors.LightGray;
            stamp.Format.Borders.Width = Unit.FromPoint(0.4);
            stamp.Format.Borders.Color = Colors.Gray;
            stamp.Format.LeftIndent = Unit.FromPoint(4);
            stamp.Format.RightIndent = Unit.FromPoint(4);
        }
    }

    /// <summary>
    /// Lists the full GUIDs in "D" form for support. Conductor and Yardmaster job rows appear only
    /// when those assignments exist.
    /// </summary>
    private static void AddSupportIdentity(Section section, Context ctx)
    {
        Heading(section, ctx, "Support identity", 11);
        Note(section, ctx, "Full identifiers for this observation. They do not grant authority.");
        var d = ctx.Document;
        var e = d.Engineer;
        var table = KeyTable(section);
        Kv(table, ctx, "Organization", ctx.Id(d.OrganizationId));
        // Join drops the separator when the name is blank, so the row shows the bare id.
        Kv(table, ctx, "Layout", Join(Trim(d.LayoutName), ctx.Id(d.LayoutId)));
        Kv(table, ctx, "Mount", ctx.Id(d.MountId));
        Kv(table, ctx, "Native session", ctx.Id(d.RuntimeSessionId));
        Kv(table, ctx, "Operating session", ctx.Id(d.OperatingSessionId));
        Kv(table, ctx, "Mode", Blank(d.Mode));
        Kv(table, ctx, "Captured at", FormatUtc(d.CapturedAtUtc));
        Kv(table, ctx, "Definition revision", d.DefinitionRevision.ToString(CultureInfo.InvariantCulture));
        Kv(table, ctx, "Revision", d.Revision.ToString(CultureInfo.InvariantCulture));
        Kv(table, ctx, "Completed tick", d.CompletedTick.ToString(CultureInfo.InvariantCulture));
        Kv(table, ctx, "Session status", Blank(d.SessionStatus));
        Kv(table, ctx, "Document version", d.Version.ToString(CultureInfo.InvariantCulture));
        Kv(table, ctx, "Document id", ctx.Id(d.DocumentId));
        Kv(table, ctx, "Schedule", Join(Trim(e.ScheduleName), ctx.Id(e.ScheduleId)));
        Kv(table, ctx, "Train", ctx.Id(e.TrainId));
        Kv(table, ctx, "Engineer job", ctx.Id(e.JobId));
        if (d.Conductor != null)
        {
            Kv(table, ctx, "Conductor job", ctx.Id(d.Conductor.ConductorJobId));
        }
        if (d.Yardmaster != null)
        {
            Kv(table, ctx, "Yardmaster job", ctx.Id(d.Yardmaster.YardmasterJobId));
        }
        Spacer(section);
    }

    /// <summary>
    /// Prints the briefing, or a note when it is blank, then the actual consist table. The early
    /// return skips the table's trailing spacer when there is no equipment.
    /// </summary>
    private static void AddManifest(Section section, Context ctx)
    {
        Heading(section, ctx, "Train manifest (actual equipment)", 11);
        var e = ctx.Document.Engineer;
        Heading(section, ctx, "Trip briefing", 10);
        if (Trim(e.Briefing).Length == 0)
        {
            Note(section, ctx, "No trip briefing is recorded.");
        }
        else
        {
            Wrapped(section, ctx, e.Briefing);
        }

        var equipment = Arr(ctx.Document.ActualEquipment);
        Heading(section, ctx, "Actual consist order", 10);
        if (equipment.Length == 0)
        {
            Note(section, ctx, "No equipment is recorded on this consist at capture.");
            return;
        }
        AddEquipmentTable(section, ctx, equipment, "Actual");
    }

    /// <summary>
    /// Prints one key/value table for the engineer, conductor and yardmaster. Stop rows come from
    /// Stops, so conductor stops are shown only when the engineer has none.
    /// </summary>
    private static void AddCrewAndTrip(Section section, Context ctx)
    {
        Heading(section, ctx, "Crew and trip", 11);
        var e = ctx.Document.Engineer;
        var table = KeyTable(section);
        Kv(table, ctx, "Engineer operator", Operator(ctx, e.AssignedOperatorId, e.AssignmentRequired));
        Kv(table, ctx, "Engineer stage", Blank(e.Stage));
        Kv(table, ctx, "Arrival acknowledged", YesNo(e.ArrivalAcknowledged));
        Kv(table, ctx, "Remaining delay", e.RemainingDelayMs.ToString(CultureInfo.InvariantCulture) + " ms");
        // A null distance prints "not recorded" instead of a number.
        Kv(table, ctx, "Remaining distance", e.RemainingDistanceMm is { } remaining ? FormatMm(remaining) : "not recorded");
        var conductor = ctx.Document.Conductor;
        if (conductor != null)
        {
            Kv(table, ctx, "Conductor operator", Operator(ctx, conductor.AssignedOperatorId, conductor.AssignmentRequired));
            Kv(table, ctx, "Conductor job", ctx.Id(conductor.ConductorJobId));
            Kv(table, ctx, "Conductor stage", Blank(conductor.Stage));
            Kv(table, ctx, "Briefing reviewed", YesNo(conductor.BriefingReviewed));
            Kv(table, ctx, "Consist confirmed", YesNo(conductor.ConsistConfirmed));
            // Hold text and reason rows are added only when non-blank, so the table length varies.
            if (Trim(conductor.HoldText).Length > 0)
            {
                Kv(table, ctx, "Conductor hold", Trim(conductor.HoldText));
            }
            if (Trim(conductor.Reason).Length > 0)
            {
                Kv(table, ctx, "Conductor reason", Trim(conductor.Reason));
            }
        }
        else
        {
            Kv(table, ctx, "Conductor", "No Conductor job is recorded.");
        }
        var yardmaster = ctx.Document.Yardmaster;
        if (yardmaster != null)
        {
            Kv(table, ctx, "Yardmaster operator", Operator(ctx, yardmaster.AssignedOperatorId, yardmaster.AssignmentRequired));
            Kv(table, ctx, "Yardmaster job", ctx.Id(yardmaster.YardmasterJobId));
            Kv(table, ctx, "Yardmaster stage", Blank(yardmaster.Stage));
        }
        else
        {
            Kv(table, ctx, "Yardmaster", "No Yardmaster assignment is recorded.");
        }
        if (Trim(e.Reason).Length > 0)
        {
            Kv(table, ctx, "Engineer reason", Trim(e.Reason));
        }
        Spacer(section);

        if (Arr(e.Notes).Length > 0)
        {
            Heading(section, ctx, "Engineer notes", 10);
            foreach (var note in Arr(e.Notes))
            {
                ctx.Cancel();
                Wrapped(section, ctx, note);
            }
        }

        Heading(section, ctx, "Ordered stopping legs", 10);
        var stops = Stops(ctx.Document);
        if (stops.Length == 0)
        {
            Note(section, ctx, "No ordered stopping legs are recorded.");
            return;
        }
        // The three widths, 0.55+3.85+3.00, fill the 7.4in content width.
        var stopTable = CreateTable(section, MarginInches, 3.85, 3.0);
        AddHeader(stopTable, ctx, "Leg", "Stop", "Block");
        foreach (var stop in stops)
        {
            // Row is counted and checked before AddRow, so the limit throws before the extra row
            // exists.
            ctx.Row();
            var row = stopTable.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            Cell(row, 0, ctx, stop.LegIndex.ToString(CultureInfo.InvariantCulture));
            Cell(row, 1, ctx, Blank(stop.Name));
            Cell(row, 2, ctx, ctx.Id(stop.BlockId));
        }
        Spacer(section);
    }

    /// <summary>
    /// Prints one table per freight order, each with its own header row, followed by the order's
    /// instructions.
    /// </summary>
    private static void AddSwitchlist(Section section, Context ctx)
    {
        Heading(section, ctx, "Switchlist", 11);
        var conductor = ctx.Document.Conductor;
        var freight = conductor?.Freight;
        // The order list is computed before the conductor check. Freight is null whenever
        // conductor is null, so orders is empty in that case.
        var orders = freight == null
            ? ImmutableArray<SimulationConductorFreightProgress>.Empty
            : Arr(freight.Orders);
        if (conductor == null)
        {
            Note(section, ctx, "No Conductor job is recorded. No switchlist work is recorded for this trip.");
            return;
        }
        if (orders.Length == 0)
        {
            Note(section, ctx, "No switchlist work is recorded for this trip.");
            return;
        }
        // A non-empty order list can only come from a non-null freight, so the null-forgiving
        // operator holds here.
        if (freight!.ActiveLegIndex is { } active)
        {
            Note(section, ctx, "Active switchlist leg: " + active.ToString(CultureInfo.InvariantCulture) + ".");
        }
        if (freight.Returning)
        {
            Note(section, ctx, "The recorded freight work is returning.");
        }
        // Seq is the 1-based position in the order list, not the order id.
        var sequence = 0;
        foreach (var progress in orders)
        {
            sequence++;
            var order = progress.Order;
            var cars = Arr(order.CarIds);
            var status = progress.CompletedMoveSequence is { } completed
                ? "Completed, move sequence " + completed.ToString(CultureInfo.InvariantCulture)
                : "Pending";
            var table = CreateTable(
                section, 0.45, 0.45, 1.10, 3.20,
                1.40, 0.80);
            AddHeader(
                table, ctx,
                "Seq", "Leg", "Action", "Car", "Destination", "Status");
            // An order with no cars still emits one row, counted once, so its action and
            // destination remain visible.
            if (cars.Length == 0)
            {
                ctx.Row();
                AddSwitchlistCarRow(table, ctx, sequence, order, "No cars are listed for this order.", status);
            }
            else
            {
                foreach (var car in cars)
                {
                    ctx.Row();
                    AddSwitchlistCarRow(table, ctx, sequence, order, ctx.Names.Label(car), status);
                }
            }
            var instructions = Trim(order.Instructions);
            // Each order's note line gives its sequence and full id; the instructions follow,
            // flattened to one line.
            Note(section, ctx, "Order " + sequence.ToString(CultureInfo.InvariantCulture) + "  " +
                ctx.Id(order.OrderId) + "  instructions:");
            Wrapped(
                section,
                ctx,
                instructions.Length == 0 ? "No instructions are recorded." : instructions);
        }
        Spacer(section);
    }

    /// <summary>
    /// Prints yardmaster status, target equipment, requested car order, destination groups, limits
    /// and observed equipment, each with a note when empty. A missing yardmaster stops after the
    /// introductory note.
    /// </summary>
    private static void AddYardmaster(Section section, Context ctx)
    {
        Heading(section, ctx, "Yardmaster targets and readiness", 11);
        Note(
            section,
            ctx,
            "Yardmaster target equipment, destination groups and configured limits are distinct from the observed current consist. Weight values are model grams.");
        var yardmaster = ctx.Document.Yardmaster;
        if (yardmaster == null)
        {
            Note(section, ctx, "No Yardmaster assignment is recorded for this trip.");
            return;
        }
        // Lengths go through FormatMm and both inspection ids through OptionalId, so a missing
        // inspection reads "none".
        var status = KeyTable(section);
        Kv(status, ctx, "Yardmaster job", ctx.Id(yardmaster.YardmasterJobId));
        Kv(status, ctx, "Stage", Blank(yardmaster.Stage));
        Kv(status, ctx, "Operator", Operator(ctx, yardmaster.AssignedOperatorId, yardmaster.AssignmentRequired));
        Kv(status, ctx, "Target matches observed", YesNo(yardmaster.TargetMatches));
        Kv(status, ctx, "At origin", YesNo(yardmaster.AtOrigin));
        Kv(status, ctx, "Ready for handoff", YesNo(yardmaster.ReadyForHandoff));
        Kv(status, ctx, "Handoff accepted", YesNo(yardmaster.HandoffAccepted));
        Kv(status, ctx, "Latest inspection", OptionalId(ctx, yardmaster.LatestInspectionId));
        Kv(status, ctx, "Ready inspection", OptionalId(ctx, yardmaster.ReadyInspectionId));
        Kv(status, ctx, "Observed current length", FormatMm(yardmaster.ActualLengthMm));
        Kv(status, ctx, "Formation revision", yardmaster.FormationRevision.ToString(CultureInfo.InvariantCulture));
        Kv(status, ctx, "Plan length", FormatMm(yardmaster.Plan.LengthMm));
        if (Trim(yardmaster.Reason).Length > 0)
        {
            Kv(status, ctx, "Reason", Trim(yardmaster.Reason));
        }
        Spacer(section);

        Heading(section, ctx, "Yardmaster target equipment", 10);
        var target = Arr(yardmaster.TargetEquipment);
        if (target.Length == 0)
        {
            Note(section, ctx, "No Yardmaster target equipment is recorded.");
        }
        else
        {
            AddEquipmentTable(section, ctx, target, "Target");
        }

        Heading(section, ctx, "Requested non-locomotive order", 10);
        var order = Arr(yardmaster.Plan.CarIds);
        if (order.Length == 0)
        {
            Note(section, ctx, "No requested non-locomotive order is recorded.");
        }
        else
        {
            // Seq is the 1-based position in Plan.CarIds.
            var orderTable = CreateTable(section, 0.50, 6.90);
            AddHeader(orderTable, ctx, "Seq", "Car");
            var sequence = 0;
            foreach (var car in order)
            {
                sequence++;
                ctx.Row();
                var row = orderTable.AddRow();
                row.VerticalAlignment = VerticalAlignment.Top;
                Cell(row, 0, ctx, sequence.ToString(CultureInfo.InvariantCulture));
                Cell(row, 1, ctx, ctx.Names.Label(car));
            }
            Spacer(section);
        }

        Heading(section, ctx, "Destination groups", 10);
        var plan = yardmaster.Plan.Build;
        if (plan == null)
        {
            Note(section, ctx, "No destination groups or consist limits are configured.");
        }
        else
        {
            var blocks = Arr(plan.Blocks);
            if (blocks.Length == 0)
            {
                Note(section, ctx, "No destination groups are configured.");
            }
            else
            {
                var blockTable = CreateTable(section, 0.50, 2.40, 4.50);
                AddHeader(blockTable, ctx, "Leg", "Block", "Cars");
                foreach (var block in blocks)
                {
                    var cars = Arr(block.CarIds);
                    // One table row holds all of a group's cars, but it is counted as 1 + cars,
                    // the same cost CountWorkRows used. Example: a group with four cars adds 5.
                    ctx.Row(1 + cars.Length);
                    var row = blockTable.AddRow();
                    row.VerticalAlignment = VerticalAlignment.Top;
                    Cell(row, 0, ctx, block.LegIndex.ToString(CultureInfo.InvariantCulture));
                    Cell(row, 1, ctx, ctx.Id(block.BlockId));
                    // Each car gets its own paragraph inside the single Cars cell, so the row
                    // grows in height instead of adding rows.
                    var carCell = row.Cells[2];
                    if (cars.Length == 0)
                    {
                        Para(carCell, ctx, "No cars are listed in this destination group.");
                    }
                    else
                    {
                        foreach (var car in cars)
                        {
                            Para(carCell, ctx, ctx.Names.Label(car));
                        }
                    }
                }
                Spacer(section);
            }

            Heading(section, ctx, "Configured consist limits", 10);
            var limits = KeyTable(section);
            // Each null limit prints "Unrestricted". An allowed-type or road list with no
            // non-blank entries prints the same through JoinList.
            Kv(limits, ctx, "Maximum cars",
                plan.Limits.MaximumCars is { } maximum ? maximum.ToString(CultureInfo.InvariantCulture) : "Unrestricted");
            Kv(limits, ctx, "Maximum length",
                plan.Limits.MaximumLengthMm is { } maximumLength ? FormatMm(maximumLength) : "Unrestricted");
            Kv(limits, ctx, "Maximum weight",
                plan.Limits.MaximumWeightGrams is { } maximumWeight ? FormatGrams(maximumWeight) : "Unrestricted");
            Kv(limits, ctx, "Allowed car types", JoinList(Arr(plan.Limits.AllowedCarTypes), "Unrestricted"));
            Kv(limits, ctx, "Allowed road names", JoinList(Arr(plan.Limits.AllowedRoadNames), "Unrestricted"));
            Spacer(section);
        }

        Heading(section, ctx, "Observed current equipment (not the target)", 10);
        var actual = Arr(yardmaster.ActualEquipment);
        if (actual.Length == 0)
        {
            Note(section, ctx, "No observed current Yardmaster equipment is recorded.");
            return;
        }
        AddEquipmentTable(section, ctx, actual, "Observed");
    }

    /// <summary>
    /// Fills one switchlist row. Action and Destination each hold two stacked paragraphs: the
    /// action text then the cut id, and the edge id then the offset.
    /// </summary>
    private static void AddSwitchlistCarRow(
        Table table,
        Context ctx,
        int sequence,
        SimulationConductorFreightOrder order,
        string car,
        string status)
    {
        var row = table.AddRow();
        row.VerticalAlignment = VerticalAlignment.Top;
        Cell(row, 0, ctx, sequence.ToString(CultureInfo.InvariantCulture));
        Cell(row, 1, ctx, order.LegIndex.ToString(CultureInfo.InvariantCulture));
        var action = row.Cells[2];
        Para(action, ctx, Blank(order.Action));
        Para(action, ctx, "Cut " + ctx.Id(order.CutId));
        Cell(row, 3, ctx, car);
        var destination = row.Cells[4];
        Para(destination, ctx, "Edge " + ctx.Id(order.EdgeId));
        Para(destination, ctx, FormatMm(order.OffsetMm));
        Cell(row, 5, ctx, status);
    }

    /// <summary>
    /// Prints one row per equipment item, in the array's order. The source argument is not written
    /// into the table.
    /// </summary>
    private static void AddEquipmentTable(
        Section section,
        Context ctx,
        ImmutableArray<SimulationConductorEquipment> equipment,
        string source)
    {
        // The second width passes MarginInches, 0.55, as a plain column width.
        var table = CreateTable(
            section,
            0.35,
            MarginInches,
            0.45,
            1.55,
            1.05,
            0.80,
            0.85,
            1.80);
        AddHeader(
            table,
            ctx,
            "#", "Power", "Pos", "Name", "Road", "Number", "Type", "Rolling stock ID");
        var index = 0;
        foreach (var item in equipment)
        {
            index++;
            ctx.Row();
            var row = table.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            Cell(row, 0, ctx, index.ToString(CultureInfo.InvariantCulture));
            Cell(row, 1, ctx, item.IsLocomotive ? "Power" : "Car");
            // A null declared position prints "-".
            Cell(row, 2, ctx, item.DeclaredPosition is { } position
                ? position.ToString(CultureInfo.InvariantCulture)
                : "-");
            Cell(row, 3, ctx, Blank(item.Name));
            Cell(row, 4, ctx, Blank(item.RoadName));
            Cell(row, 5, ctx, Blank(item.RoadNumber));
            Cell(row, 6, ctx, Blank(item.RollingStockType));
            Cell(row, 7, ctx, ctx.Id(item.RollingStockId));
        }
        Spacer(section);
    }

    /// <summary>
    /// Lists every locomotive in the actual consist with the shared Format text, joined by "; ".
    /// With no locomotives it returns a sentence instead.
    /// </summary>
    private static string PowerSummary(Context ctx)
    {
        var powers = new List<string>();
        foreach (var item in Arr(ctx.Document.ActualEquipment))
        {
            if (item.IsLocomotive)
            {
                powers.Add(CrewPaperworkEquipmentNames.Format(item));
            }
        }
        return powers.Count == 0
            ? "No locomotives are identified in the actual consist."
            : string.Join("; ", powers);
    }

    /// <summary>
    /// Adds a table with one column per width in inches. It sets gray 0.25pt borders and 8pt text,
    /// with no left indent.
    /// </summary>
    private static Table CreateTable(
        Section section, params double[] widthInches)
    {
        var table = section.AddTable();
        table.Borders.Color = Colors.Gray;
        table.Borders.Width = Unit.FromPoint(0.25);
        table.Format.Font.Size = Unit.FromPoint(8);
        table.Rows.LeftIndent = Unit.FromPoint(0);
        // Letting a table break across pages is what lets long manifests span pages instead of
        // forcing whole-table moves.
        table.KeepTogether = false;
        foreach (var width in widthInches)
        {
            table.AddColumn(Unit.FromInch(width));
        }
        return table;
    }

    /// <summary>
    /// The key column is 1.90in; the value column takes the rest of the 7.4in content width,
    /// 5.50in.
    /// </summary>
    private static Table KeyTable(Section section)
    {
        return CreateTable(section, 1.90, ContentWidthInches - 1.90);
    }

    /// <summary>
    /// Each heading goes into the cell at its index, so the number of headings must not exceed the
    /// table's columns.
    /// </summary>
    private static void AddHeader(Table table, Context ctx, params string[] headings)
    {
        var row = table.AddRow();
        // MigraDoc repeats heading-format rows at the top of each page when a table breaks.
        row.HeadingFormat = true;
        row.Shading.Color = Colors.LightGray;
        row.Format.Font.Bold = true;
        row.Format.Font.Size = Unit.FromPoint(8);
        row.VerticalAlignment = VerticalAlignment.Center;
        for (var i = 0; i < headings.Length; i++)
        {
            Cell(row, i, ctx, headings[i], bold: true);
        }
    }

    /// <summary>
    /// Key/value rows do not call Context.Row, so they stay outside the row budget.
    /// </summary>
    private static void Kv(Table table, Context ctx, string key, string value)
    {
        var row = table.AddRow();
        row.VerticalAlignment = VerticalAlignment.Top;
        Cell(row, 0, ctx, key, bold: true);
        Cell(row, 1, ctx, value);
    }

    /// <summary>
    /// Every cell string passes through Context.T, so text reaching the PDF goes through the
    /// coverage check a second time here.
    /// </summary>
    private static void Cell(Row row, int index, Context ctx, string text, bool bold = false)
    {
        var paragraph = row.Cells[index].AddParagraph(ctx.T(text));
        paragraph.Format.Font.Size = Unit.FromPoint(8);
        paragraph.Format.Font.Bold = bold;
        paragraph.Format.SpaceAfter = Unit.FromPoint(0);
    }

    /// <summary>
    /// The parameter type is fully qualified because the name Cell refers to the method above
    /// inside this class.
    /// </summary>
    private static void Para(MigraDocCore.DocumentObjectModel.Tables.Cell cell, Context ctx, string text)
    {
        var paragraph = cell.AddParagraph(ctx.T(text));
        paragraph.Format.Font.Size = Unit.FromPoint(8);
        paragraph.Format.SpaceAfter = Unit.FromPoint(0);
    }

    private static void Heading(Section section, Context ctx, string text, double size = 11)
    {
        var paragraph = section.AddParagraph(ctx.T(text));
        paragraph.Format.Font.Size = Unit.FromPoint(size);
        paragraph.Format.Font.Bold = true;
        // Section headings of 11pt or larger get 10pt of space before them; smaller subheadings
        // get 6pt.
        paragraph.Format.SpaceBefore = Unit.FromPoint(size >= 11 ? 10 : 6);
        paragraph.Format.SpaceAfter = Unit.FromPoint(4);
    }

    private static void Note(Section section, Context ctx, string text)
    {
        var paragraph = section.AddParagraph(ctx.T(text));
        paragraph.Format.Font.Size = Unit.FromPoint(8.5);
        paragraph.Format.SpaceAfter = Unit.FromPoint(6);
    }

    private static void Wrapped(Section section, Context ctx, string text)
    {
        // Normalize flattens line breaks and tabs before the text is checked and added, so the
        // text is wrapped only by layout.
        var paragraph = section.AddParagraph(ctx.T(Normalize(text)));
        paragraph.Format.Font.Size = Unit.FromPoint(8.5);
        paragraph.Format.SpaceAfter = Unit.FromPoint(4);
    }

    /// <summary>
    /// An empty paragraph whose 6pt space-after separates a table from the next heading.
    /// </summary>
    private static void Spacer(Section section)
    {
        var paragraph = section.AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(6);
    }

    /// <summary>
    /// A present id prints as its GUID. Otherwise the required flag picks between the two
    /// "unassigned" texts.
    /// </summary>
    private static string Operator(Context ctx, Guid? id, bool required)
    {
        if (id is { } value)
        {
            return ctx.Id(value);
        }
        return required ? "unassigned (assignment required)" : "unassigned";
    }

    private static string OptionalId(Context ctx, Guid? id)
    {
        return id is { } value ? ctx.Id(value) : "none";
    }

    private static string YesNo(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// Up to three decimals, with trailing zeros dropped and no grouping. For example, 1234.5 gives
    /// "1234.5 mm", 12.34567 gives "12.346 mm" and 0 gives "0 mm".
    /// </summary>
    private static string FormatMm(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture) + " mm";
    }

    private static string FormatGrams(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture) + " model grams";
    }

    /// <summary>
    /// ToUniversalTime converts Local and Unspecified kinds as local time and leaves Utc values
    /// unchanged. The result is then printed to the second with a " UTC" suffix.
    /// </summary>
    private static string FormatUtc(DateTime value)
    {
        return value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
    }

    /// <summary>
    /// Null, empty or whitespace-only input prints as "-". Anything else prints trimmed.
    /// </summary>
    private static string Blank(string? value)
    {
        var trimmed = Trim(value);
        return trimmed.Length == 0 ? "-" : trimmed;
    }

    /// <summary>
    /// Two spaces separate the parts, and a blank left side leaves only the right.
    /// </summary>
    private static string Join(string left, string right)
    {
        return left.Length == 0 ? right : left + "  " + right;
    }

    /// <summary>
    /// Blank entries are dropped after trimming. Both an empty list and a list of only blank
    /// entries return the fallback.
    /// </summary>
    private static string JoinList(ImmutableArray<string> items, string empty)
    {
        if (items.Length == 0)
        {
            return empty;
        }
        var parts = new List<string>(items.Length);
        foreach (var item in items)
        {
            var trimmed = Trim(item);
            if (trimmed.Length > 0)
            {
                parts.Add(trimmed);
            }
        }
        return parts.Count == 0 ? empty : string.Join(", ", parts);
    }

    /// <summary>
    /// Each CR, LF and tab becomes one space, so "a\r\nb" becomes "a  b" with two spaces. Trimming
    /// happens first, so leading and trailing line breaks are removed.
    /// </summary>
    private static string Normalize(string? value)
    {
        return Trim(value).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
    }

    /// <summary>
    /// Null and whitespace-only strings collapse to "", which the callers' Length == 0 tests rely
    /// on.
    /// </summary>
    private static string Trim(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }

    /// <summary>
    /// A blank status is never treated as historical, so no stamp is printed.
    /// </summary>
    private static bool IsHistorical(string? status)
    {
        var trimmed = Trim(status);
        if (trimmed.Length == 0)
        {
            return false;
        }
        // "end" matches at the start of a word ("ended", "historical-ended", not "pending") and
        // "recover" as a substring anywhere. The other words must equal the whole trimmed status,
        // ignoring case.
        return Regex.IsMatch(trimmed, @"\bend", RegexOptions.IgnoreCase)
            || trimmed.Contains("recover", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("closed", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("complete", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("completed", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("historical", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The engineer's stops win whenever there are any. The conductor's stops are used only when
    /// the engineer list is empty or default.
    /// </summary>
    private static ImmutableArray<SimulationConductorStop> Stops(CrewPaperworkDocument document)
    {
        var engineer = Arr(document.Engineer.Stops);
        if (engineer.Length > 0)
        {
            return engineer;
        }
        var conductor = document.Conductor;
        return conductor == null
            ? ImmutableArray<SimulationConductorStop>.Empty
            : Arr(conductor.Stops);
    }

    /// <summary>
    /// Reading Length from or enumerating a default ImmutableArray throws, so every loop and length
    /// test goes through this.
    /// </summary>
    private static ImmutableArray<T> Arr<T>(ImmutableArray<T> items)
    {
        return items.IsDefault ? ImmutableArray<T>.Empty : items;
    }

    /// <summary>
    /// Treats a default array as length zero without allocating an empty one.
    /// </summary>
    private static int Len<T>(ImmutableArray<T> items)
    {
        return items.IsDefaultOrEmpty ? 0 : items.Length;
    }

    // Shared across the whole document build so the row budget is per document, not per table.

    private sealed class Context
    {
        private readonly XFont _font;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// The running total of rows emitted by every table in this build. It starts at zero and
        /// only grows.
        /// </summary>
        private int _emitted;

        public Context(
            CrewPaperworkDocument document,
            CrewPaperworkEquipmentNames names,
            XFont font,
            CancellationToken cancellation)
        {
            _font = font;
            _cancellation = cancellation;
            Document = document;
            Names = names;
        }

        internal CrewPaperworkDocument Document { get; }
        internal CrewPaperworkEquipmentNames Names { get; }

        /// <summary>
        /// Returns the text (empty for null) after checking that the embedded face covers it.
        /// </summary>
        internal string T(string? value)
        {
            // Null becomes empty text. The text is checked against the coverage font and returned
            // unchanged.
            var text = value ?? "";
            CrewPaperworkGlyphCoverage.Ensure(text, _font);
            return text;
        }
        /// <summary>
        /// The "D" format gives the 36-character hyphenated GUID, which is also coverage-checked.
        /// </summary>
        internal string Id(Guid value) { return T(value.ToString("D")); }

        /// <summary>Checks the render cancellation for a long manifest/switchlist loop.</summary>
        internal void Cancel()
        {
            // Checked between loop iterations in the counting, validation and build passes.
            if (_cancellation.IsCancellationRequested)
            {
                throw new CrewPaperworkRenderException("paperwork_cancelled");
            }
        }

        /// <summary>
        /// Adds count and then compares, so the 5,000th row passes and the 5,001st throws. It
        /// checks cancellation first, so every counted row is also a cancellation point.
        /// </summary>
        internal void Row(int count = 1)
        {
            Cancel();
            _emitted += count;
            if (_emitted > MaxWorkRows)
            {
                throw new CrewPaperworkRenderException("paperwork_row_limit");
            }
        }
    }
}
