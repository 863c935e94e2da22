/*
 * Exercises the account page's layout setup jobs against backends started by SeededLayout:
 * hardware connections, track measurements, block stop plans, industry spots, speed profiles,
 * interlocking routes, listen-and-learn review, hardware search and driver usage. Where the head
 * builds requests through a view model, the test does the same and sends the request through the
 * account's client interface. Most tests start their own SeededLayout and dispose it at the end,
 * so each works on its own copy of the seed. Writes follow one pattern: read at the seed's catalog
 * and definition revisions, save, then carry the revisions from the answer into the next request.
 * Two tests need no backend.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The account page's layout setup jobs on the seeded layout (tests/LayoutSeed), through the head's clients and view
// models over a backend signed in at the cloud stand-in with the layout open.
public sealed class LayoutSetupTests
{
    /// <summary>
    /// Fixed ids from the seed: the simulator connection and the two blocks that the routes test
    /// below expects on its two routes.
    /// </summary>
    private static readonly Guid Simulator = Guid.Parse("5eed0000-0000-4000-8000-000000000501");
    private static readonly Guid MainBlock = Guid.Parse("5eed0000-0000-4000-8000-000000000201");
    private static readonly Guid SidingBlock = Guid.Parse("5eed0000-0000-4000-8000-000000000203");

    [Fact]
    public async Task HardwareConnectionsAreSavedReadBackAndTheSimulatorConnects()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (IHardwareConnectionsClient)seeded.Connection.Account;
        // The first read expects the revisions the seed started with.
        var read = new ReadHardwareConnectionsRequest(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision);
        var catalog = (await client.ReadHardwareConnectionsAsync(read, token)).Catalog!;

        // Each saved as the connection editor builds it.
        HardwareConnectionsResult saved = null!;
        // Each tuple holds a driver code, a display name and an endpoint, saved in this order.
        foreach (var (driver, name, endpoint) in new[] { ("SIMULATOR", "Bench simulator", "bench"), ("DCC_EX", "Workbench DCC-EX", "127.0.0.1:2560") })
        {
            // Built over the current catalog with no existing connection passed, so each save adds
            // a new connection. The close callback does nothing here.
            var editor = new HardwareConnectionEditorViewModel(catalog, () => { });
            editor.Driver = editor.Drivers.Single(row => row.Code == driver);
            (editor.Name, editor.Endpoint, editor.Enabled) = (name, endpoint, true);
            saved = await client.SaveHardwareConnectionAsync(editor.Request(read)!, token);
            Assert.True(saved.Success, saved.ErrorMessage);
            catalog = saved.Catalog!;
            // The next save and the read below expect the revisions this save produced.
            read = read with { ExpectedCatalogRevision = catalog.CatalogRevision, ExpectedDefinitionRevision = catalog.DefinitionRevision };
        }
        var back = await client.ReadHardwareConnectionsAsync(read, token);
        Assert.True(back.Success, back.ErrorMessage);
        // The seed's own Simulator comes first, followed by the two added connections in save
        // order.
        Assert.Equal(["Simulator", "Bench simulator", "Workbench DCC-EX"], back.Catalog!.Connections.Select(row => row.DisplayName));
        Assert.Equal(["SIMULATOR", "SIMULATOR", "DCC_EX"], back.Catalog.Connections.Select(row => row.DriverType));

        // The request carries only the scope and revisions, with no connection, and is refused.
        // HardwareRuntimeReason turns the error code into a sentence beginning as asserted.
        var empty = await client.SaveHardwareConnectionAsync(new SaveHardwareConnectionRequest(read.MountId, read.LayoutId,
            read.ExpectedCatalogRevision, read.ExpectedDefinitionRevision), token);
        Assert.False(empty.Success);
        Assert.StartsWith("The hardware request did not complete.", UserAccountViewModel.HardwareRuntimeReason(empty.ErrorMessage));

        // Index 1 is Bench simulator; index 0 is the seeded Simulator.
        var bench = Guid.Parse(back.Catalog.Connections[1].ConnectionId);
        var connected = await ((IHardwareRuntimeClient)seeded.Connection.Account).ConnectHardwareAsync(new HardwareRuntimeRequest(
            read.MountId, read.LayoutId, read.ExpectedCatalogRevision, read.ExpectedDefinitionRevision, bench), token);
        Assert.True(connected.Success, connected.ErrorMessage);
        Assert.Equal("Connected", connected.Runtime!.Connections.Single(row => row.ConnectionId == bench).Phase);
    }

    [Fact]
    public void ASavedConnectionKeepsTheCapabilityItHadOffWhenItsDriverIsChanged()
    {
        // Detection is not among the flags set, so this saved connection has it off. Changing the
        // driver to DCC_EX has to leave it off.
        var saved = new HardwareConnectionSettings
        {
            ConnectionId = Guid.NewGuid().ToString("D"), DriverType = "SIMULATOR", Mode = "SIMULATOR", DisplayName = "Bench",
            CanTrackPower = true, CanLocoControl = true, CanTurnoutControl = true, CanSignalControl = true, CanProgramming = true,
        };
        var editor = new HardwareConnectionEditorViewModel(HardwareConnectionsSnapshot.Empty with { Connections = [saved] }, () => { }, saved);
        editor.Driver = editor.Drivers.Single(row => row.Code == "DCC_EX");
        Assert.False(editor.Capabilities.Single(row => row.Flag == HardwareConnectionCapabilities.Capability.Detection).Enabled);

        // A new connection still takes the chosen driver's defaults.
        var fresh = new HardwareConnectionEditorViewModel(HardwareConnectionsSnapshot.Empty, () => { });
        fresh.Driver = fresh.Drivers.Single(row => row.Code == "DCC_EX");
        Assert.True(fresh.Capabilities.Single(row => row.Flag == HardwareConnectionCapabilities.Capability.Detection).Enabled);
    }

    [Fact]
    public async Task FortySavesOfAHardwareConnectionInOneBackendRunAllLand()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (IHardwareConnectionsClient)seeded.Connection.Account;
        var read = new ReadHardwareConnectionsRequest(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision);
        var catalog = (await client.ReadHardwareConnectionsAsync(read, token)).Catalog!;
        HardwareConnectionSettings? saved = null;
        // From the second pass on, the editor is given the connection saved in the previous pass,
        // so each save edits that one connection instead of adding another.
        for (var save = 1; save <= 40; save++)
        {
            var editor = new HardwareConnectionEditorViewModel(catalog, () => { }, saved);
            editor.Driver = editor.Drivers.Single(row => row.Code == "SIMULATOR");
            (editor.Name, editor.Endpoint, editor.Enabled) = ($"Bench {save}", "bench", true);
            var result = await client.SaveHardwareConnectionAsync(editor.Request(read)!, token);
            // The message carries the save number, so a failure shows which of the forty saves did
            // not land.
            Assert.True(result.Success, $"save {save}: {result.ErrorMessage}");
            catalog = result.Catalog!;
            // Found by this pass's name; it becomes the connection the next editor edits.
            saved = catalog.Connections.Single(row => row.DisplayName == $"Bench {save}");
            read = read with { ExpectedCatalogRevision = catalog.CatalogRevision, ExpectedDefinitionRevision = catalog.DefinitionRevision };
        }
        // After forty edits only the seeded Simulator and the one edited connection, now named
        // Bench 40, remain.
        Assert.Equal(["Simulator", "Bench 40"], catalog.Connections.Select(row => row.DisplayName));
    }

    [Fact]
    public async Task TwoBlockLengthsAreSavedAndReadBackWaitingForUpload()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (ITrackMeasurementsClient)seeded.Connection.Account;

        // Lengths are given in millimetres for the main and siding blocks only.
        var saved = await client.SaveTrackMeasurementsAsync(new SaveTrackMeasurementsRequest(seeded.MountId, seeded.LayoutId,
            seeded.Files.CatalogRevision, seeded.DefinitionRevision, [new(MainBlock, 1210.5), new(SidingBlock, 1185)]), token);
        Assert.True(saved.Success, saved.ErrorMessage);
        // The read expects the catalog revision from the save and the definition revision of the
        // single layout in the saved files.
        var read = await client.ReadTrackMeasurementsAsync(new ReadTrackMeasurementsRequest(seeded.MountId, seeded.LayoutId,
            saved.Files!.CatalogRevision, saved.Files.Layouts.Single().DefinitionRevision), token);
        Assert.True(read.Success, read.ErrorMessage);
        // The cloud stand-in takes no measurement upload, so both lengths wait with the reason it answered.
        Assert.Equal([("Main", 1210.5), ("Return", 0), ("Siding", 1185)],
            read.Measurements!.Blocks.Select(row => (row.BlockName, row.PendingLengthMm)));
        // The two pending uploads match the two lengths saved above.
        Assert.Equal((2, "catalog_unsupported"), (read.Measurements.PendingUploads, read.Measurements.UploadReason));
    }

    [Fact]
    public async Task AStopPlanIsSavedOnABlockAndReadBack()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (IBlockStopGeometryClient)seeded.Connection.Account;
        var read = new ReadBlockStopGeometryRequest(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision, MainBlock);
        var block = await client.ReadBlockStopGeometryAsync(read, token);
        Assert.True(block.Success, block.ErrorMessage);

        // The editor starts from the main block as read, and its close callback does nothing here.
        var editor = new BlockStopGeometryEditorViewModel(block.Geometry!.SelectedBlock!, () => { });
        // The single edge flagged AlongEdge is chosen.
        editor.Edge = editor.Edges.Single(edge => edge.AlongEdge);
        (editor.ReferenceKind, editor.EntryText, editor.ExitText) = ("block-entry", "0", "600");
        (editor.Markers[0].Type, editor.Markers[0].DistanceText, editor.Markers[0].RampText) = ("stop", "450", "50");
        // Entry at 0 and a stop marker at 450 mm with a 50 mm ramp preview as a stop at 500 mm,
        // which is the distance plus the ramp.
        Assert.Equal("Train head stops at 500 mm from West turnout. Reference: 0 mm.", editor.Preview);
        // TryEdit turns the text fields into an edit and must succeed, or there would be no
        // request to send.
        Assert.True(editor.TryEdit(out var edit));
        var saved = await client.SaveBlockStopGeometryAsync(new SaveBlockStopGeometryRequest(read.MountId, read.LayoutId,
            read.ExpectedCatalogRevision, read.ExpectedDefinitionRevision, edit!), token);
        Assert.True(saved.Success, saved.ErrorMessage);

        var back = await client.ReadBlockStopGeometryAsync(read with { ExpectedCatalogRevision = saved.Geometry!.CatalogRevision,
            ExpectedDefinitionRevision = saved.Geometry.DefinitionRevision }, token);
        var plan = Assert.Single(back.Geometry!.SelectedBlock!.Bindings);
        // The saved plan keeps the editor's binding id, has entry end 1 and carries no reason.
        Assert.Equal((edit!.BindingId, 1, null), (plan.Edit.BindingId, plan.Edit.EntryEnd, plan.Reason));
        Assert.Equal(("stop", 450, 50), plan.Edit.Markers.Select(row => (row.Type, row.DistanceMm, row.RampMm)).Single());
    }

    [Fact]
    public async Task AnIndustrySpotIsSavedAtTheIndustryAndReadBack()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (IIndustrySpotsClient)seeded.Connection.Account;
        var read = new ReadIndustrySpotsRequest(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision);
        var catalog = await client.ReadIndustrySpotsAsync(read, token);
        Assert.True(catalog.Success, catalog.ErrorMessage);
        var site = Assert.Single(catalog.Catalog!.Sites);
        // The seed has one industry site, Feed mill, with one edge 500 mm long.
        Assert.Equal(("Feed mill", 500), (site.Name, Assert.Single(site.Edges).LengthMm));

        // The spot runs from 100 to 400 mm, inside the 500 mm edge, holds 2 cars and unloads
        // grain.
        var editor = new IndustrySpotEditorViewModel(catalog.Catalog, () => { }) { Site = site };
        (editor.Name, editor.FromText, editor.ToText, editor.CapacityText) = ("Mill door", "100", "400", "2");
        (editor.Commodity, editor.Operation, editor.MinimumText, editor.MaximumText) = ("Grain", "unload", "1", "3");
        var saved = await client.SaveIndustrySpotAsync(editor.Request(read)!, token);
        Assert.True(saved.Success, saved.ErrorMessage);

        var back = await client.ReadIndustrySpotsAsync(read with { ExpectedCatalogRevision = saved.Catalog!.CatalogRevision,
            ExpectedDefinitionRevision = saved.Catalog.DefinitionRevision }, token);
        var spot = Assert.Single(Assert.Single(back.Catalog!.Sites).Spots);
        // Only the name, span, capacity, operation and commodity are compared on the read-back
        // spot.
        Assert.Equal(("Mill door", 100, 400, 2, "unload", "Grain"), (spot.Name, spot.FromMm, spot.ToMm, spot.CapacityCars, spot.Operation, spot.Commodity));
    }

    // A layout whose design carries no roster files reads its industry spots with no car types, as an absent roster.
    [Fact]
    public void IndustrySpotsAreReadForALayoutWithoutRosterFiles()
    {
        // Only the seed package's layout.json bytes are passed, with an empty dictionary of other
        // files, so Read gets no roster at all.
        var design = new RenvaTor.Runtime.Core.Organizations.OrganizationLayoutDesign(Guid.NewGuid(), LayoutSeed.Layout.Id, LayoutSeed.Layout.Name, 1,
            [.. File.ReadAllBytes(Path.Combine(LayoutSeed.PackageFolder, "layout", "layout.json"))],
            System.Collections.Immutable.ImmutableDictionary<string, System.Collections.Immutable.ImmutableArray<byte>>.Empty);
        Assert.Empty(RenvaTor.Runtime.Core.Organizations.OrganizationIndustrySpots.Read(design).CarTypes);
    }

    [Fact]
    public async Task ASpeedProfileIsRecordedForALocomotiveAndSelected()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (ILocomotiveSpeedProfilesClient)seeded.Connection.Account;
        // The seeded GP9 locomotive's id.
        var gp9 = Guid.Parse("5eed0000-0000-4000-8000-000000000901");
        var chosen = await client.ReadLocomotiveSpeedProfilesAsync(new ReadLocomotiveSpeedProfilesRequest(seeded.MountId, seeded.Files.CatalogRevision, gp9), token);
        // The read names the chosen locomotive and must allow recording before a profile is saved.
        Assert.True(chosen.Profiles!.SelectedLocomotive is { Name: "GP9 1751", RecordingAvailable: true }, chosen.ErrorMessage);

        // Saved under the catalog revision of the seed and the library revision just read, as a
        // variant named Bench run with three points.
        var saved = await client.SaveLocomotiveSpeedProfileAsync(new SaveLocomotiveSpeedProfileRequest(seeded.MountId, gp9,
            seeded.Files.CatalogRevision, chosen.Profiles.LibraryRevision, "Bench run",
            [new(20, 300, 10), new(60, 900, 10), new(100, 1500, 10)], []), token);
        Assert.True(saved.Success, saved.ErrorMessage);
        var variant = Assert.Single(saved.Profiles!.Variants);
        Assert.Equal(("Bench run", true), (variant.Name, variant.Applicable));

        // Selection uses the revisions from the save's answer, not the ones first read.
        var selected = await client.SelectLocomotiveSpeedProfileAsync(new SelectLocomotiveSpeedProfileRequest(seeded.MountId, gp9,
            variant.VariantId, saved.Profiles.CatalogRevision, saved.Profiles.LibraryRevision), token);
        Assert.True(selected.Success, selected.ErrorMessage);
        var back = await client.ReadLocomotiveSpeedProfilesAsync(new ReadLocomotiveSpeedProfilesRequest(seeded.MountId, selected.Profiles!.CatalogRevision, gp9), token);
        Assert.Equal(variant.VariantId, back.Profiles!.SelectedVariantId);
    }

    [Fact]
    public async Task TheInterlockingRoutesAreReadFromTheLayout()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);

        var read = await ((INativeInterlockingRouteClient)seeded.Connection.Account).ReadInterlockingRouteDefinitionsAsync(
            new InterlockingRouteDefinitionRequest(seeded.MountId, seeded.LayoutId, seeded.DefinitionRevision), token);
        Assert.True(read.Success, read.Reason);
        // Each route runs through a single block. The main route sets its first turnout normal,
        // and the siding route sets it reverse.
        Assert.Equal([("West to East by the main", MainBlock, "normal"), ("West to East by the siding", SidingBlock, "reverse")],
            read.Definitions!.Routes.Select(route => (route.Name, route.PathBlockIds.Single(), route.TurnoutSettings[0].Position)));
        // The first route lists exactly one conflicting route, the second.
        Assert.Equal(read.Definitions.Routes[1].RouteId, read.Definitions.Routes[0].ConflictingRouteIds.Single());
    }

    [Fact]
    public async Task WhatTheSimulatorIsHeardSayingIsReviewedDecidedReleasedAndFinished()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var account = seeded.Connection.Account;
        // The seeded simulator connection is connected first so the learner has hardware to hear.
        var connected = await ((IHardwareRuntimeClient)account).ConnectHardwareAsync(new HardwareRuntimeRequest(
            seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision, Simulator), token);
        Assert.True(connected.Success, connected.ErrorMessage);

        // Listen: the live window, its evidence stored as the layout's review, then stopped.
        var learner = new NativeHardwareLearnerClient(account);
        var session = Guid.NewGuid();
        // A passive session for Sensor and Turnout candidates on the simulator connection.
        var started = await learner.StartAsync(new HardwareLearnStartRequest(session, "passive", 60, [Simulator], ["Sensor", "Turnout"]), token);
        Assert.True(started.Success, started.Error);
        var heard = started.Snapshot;
        // Polls every 250 ms, at most 40 times (10 s), until two candidates are heard. The loop
        // may end with fewer; the review count below catches that.
        for (var poll = 0; poll < 40 && heard.Candidates.Count < 2; poll++)
        {
            await Task.Delay(250, token);
            heard = await learner.GetStatusAsync(session, token);
        }
        // The persistence client is given a layout context with the seeded layout selected.
        var layout = new CurrentLayoutContext();
        layout.Select(seeded.LayoutId, seeded.LayoutName);
        var store = new NativeHardwareLearnPersistenceClient(account, layout);
        // The start and expiry times come from the learner's snapshot, converted to UTC DateTime
        // values.
        var begun = await store.BeginAsync(session, seeded.LayoutId, HardwareLearnMode.Passive, [RenvaTor.Runtime.Core.HardwareLearnCandidateKind.Sensor,
            RenvaTor.Runtime.Core.HardwareLearnCandidateKind.Turnout], 0.5m, 60, heard.StartedAt!.Value.UtcDateTime, heard.ExpiresAt!.Value.UtcDateTime, [Simulator], token);
        Assert.True(begun.Success, begun.Error);
        Assert.True((await store.RecordObservationsAsync(session, 0.5m, heard.Candidates, token)).Success);
        var stopped = await learner.StopAsync(session, token);
        // Stopping by call is reported as operator_stopped.
        Assert.Equal((true, "operator_stopped"), (stopped.Success, stopped.Snapshot.EndReason));

        // The discovered-hardware review: by kind, a decision, unbind, and finish.
        var learn = (INativeHardwareLearnClient)account;
        var scope = new HardwareLearnScopeRequest(seeded.MountId, seeded.LayoutId);
        var review = (await learn.ReadHardwareLearnReviewAsync(scope, token)).Session!;
        var sensors = Assert.Single(review.ReviewCounts, row => row.Kind == "Sensor");
        Assert.True(sensors.Total >= 2);
        // The first candidate with a suggestion is matched by address.
        var candidate = review.Candidates.First(row => row.Suggested is not null);
        Assert.Equal("learn_match_address", candidate.Suggested!.MatchReason);
        // Accepting binds the candidate to its suggested target, which the next read confirms.
        var accepted = await learn.ApplyHardwareLearnDecisionsAsync(new HardwareLearnDecisionsRequest(seeded.MountId, seeded.LayoutId, session,
            [new(candidate.CandidateId, "Accepted", null, candidate.Suggested.TargetId)]), token);
        Assert.True(accepted.Success, accepted.ErrorMessage);
        review = (await learn.ReadHardwareLearnReviewAsync(scope, token)).Session!;
        Assert.Equal(candidate.Suggested.TargetId, review.Candidates.Single(row => row.CandidateId == candidate.CandidateId).Bound!.TargetId);
        // After unbind, every candidate is Pending again, not only the one that was bound.
        Assert.True((await learn.UnbindHardwareLearnAsync(new HardwareLearnUnbindRequest(seeded.MountId, seeded.LayoutId, session, candidate.CandidateId), token)).Success);
        review = (await learn.ReadHardwareLearnReviewAsync(scope, token)).Session!;
        Assert.All(review.Candidates, row => Assert.Equal("Pending", row.State));
        // Every candidate is rejected in one request before the review is completed.
        var rejected = await learn.ApplyHardwareLearnDecisionsAsync(new HardwareLearnDecisionsRequest(seeded.MountId, seeded.LayoutId, session,
            [.. review.Candidates.Select(row => new HardwareLearnDecisionInput(row.CandidateId, "Rejected", null, null))]), token);
        Assert.True(rejected.Success, rejected.ErrorMessage);
        var finished = await learn.CompleteHardwareLearnReviewAsync(new HardwareLearnCompleteRequest(seeded.MountId, seeded.LayoutId, session, false), token);
        Assert.True(finished.Success, finished.ErrorMessage);
        // Once completed, the review is no longer found for the layout.
        Assert.False((await learn.ReadHardwareLearnReviewAsync(scope, token)).Found);
    }

    // Listen & Learn from Hardware Setup as the head registers it: its Start and Stop buttons over the connected
    // simulator, the evidence stored as the layout's review, and the account page's discovered hardware opened for it.
    [AvaloniaFact]
    public async Task HardwareSetupStartsAndStopsListeningAndOpensTheReview()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var (account, simulation) = (seeded.Connection.Account, seeded.Connection.Simulation);
        Assert.True((await ((IHardwareRuntimeClient)account).ConnectHardwareAsync(new HardwareRuntimeRequest(
            seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision, Simulator), token)).Success);
        using var scope = new DesktopNativeSelectionScope(simulation);
        var catalog = new NativeHardwareConnectionCatalog(account);
        var reviewOpened = false;
        // The review callback only raises a flag, so the test can see whether Stop opened the
        // discovered hardware.
        await using var surface = new HardwareSetupSurface(catalog, scope, new NativePreflightCheckService(seeded.Connection.Reachability, account, scope, catalog),
            null, new NativeHardwareLearnerClient(account), new NativeHardwareLearnPersistenceClient(account, scope),
            openDiscoveredHardware: () => reviewOpened = true);
        var (window, view) = await HeadScreensTests.ShowAsync(surface, new(MainMenuAction.OpenHardwareSetup));
        await surface.Ready!;
        // RunJobs flushes queued UI work so the view's DataContext and buttons reflect the loaded
        // state.
        Dispatcher.UIThread.RunJobs();
        var model = Assert.IsType<HardwareSetupViewModel>(view.DataContext);
        Button Press(string content)
        {
            // Matches the single button whose Content equals the text. It must be enabled
            // (LearnStatus is shown on failure) before its command runs.
            var button = view.GetVisualDescendants().OfType<Button>().Single(button => content.Equals(button.Content));
            Assert.True(button.IsEffectivelyEnabled, model.LearnStatus);
            button.Command!.Execute(null);
            return button;
        }

        // Cast to IAsyncRelayCommand so the test can await the command's run rather than only
        // starting it.
        await ((IAsyncRelayCommand)Press("Start listening").Command!).ExecutionTask!;
        Assert.True(model.IsLearning, model.LearnStatus);
        // Polls every 250 ms, at most 80 times (20 s), for two candidates, then flushes the UI
        // queue before pressing Stop.
        for (var poll = 0; poll < 80 && model.LearnCandidates.Count < 2; poll++) await Task.Delay(250, token);
        Dispatcher.UIThread.RunJobs();
        await ((IAsyncRelayCommand)Press("Stop").Command!).ExecutionTask!;
        Assert.False(model.IsLearning);
        // Stop both ends listening and calls the callback that opens the discovered hardware.
        Assert.True(reviewOpened, model.LearnStatus);
        var review = await ((INativeHardwareLearnClient)account).ReadHardwareLearnReviewAsync(new(seeded.MountId, seeded.LayoutId), token);
        Assert.True(review.Session!.Candidates.Length >= 2);
        window.Close();
    }

    // The search probes this machine and the usual home-network command station addresses, so it runs only where
    // loopback is the sole interface: the test runs itself again inside a new network namespace (unshare, as root or
    // with unprivileged user namespaces) and the search runs there.
    [Fact]
    public async Task AHardwareSearchOnALoopbackOnlyNetworkFindsNothing()
    {
        var token = TestContext.Current.CancellationToken;
        // Outside the loopback-only namespace, the test reruns itself there by its full name and
        // returns; the search below only runs inside it.
        if (!LoopbackOnlyNetwork.Here)
        {
            await LoopbackOnlyNetwork.RunThereAsync($"{typeof(LayoutSetupTests).FullName}.{nameof(AHardwareSearchOnALoopbackOnlyNetworkFindsNothing)}", token);
            return;
        }
        await using var seeded = await SeededLayout.StartAsync(token);
        // The dispatch delegate runs each action inline on the calling thread.
        var wizard = new HardwareDetectionWizardViewModel(new NativeHardwareDetectionClient(seeded.Connection.Account, null, null, TimeProvider.System), action => action());
        await wizard.Start();
        // Polls every 100 ms, at most 600 times (60 s), until the wizard completes.
        for (var poll = 0; poll < 600 && !wizard.IsComplete; poll++) await Task.Delay(100, token);
        Assert.Equal(("Scan complete. No compatible devices were found.", "No devices were returned."), (wizard.Subtitle, wizard.EmptyStateText));
        Assert.False(wizard.HasDevices);
    }

    [Fact]
    public async Task TheSimulatorsUsageIsRecordedAndTheStatusShowsIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var runtime = (IHardwareRuntimeClient)seeded.Connection.Account;
        var request = new HardwareRuntimeRequest(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision, Simulator);
        // Usage is counted in five-minute buckets on the clock: a run that crosses a boundary fills two.
        var toBoundary = TimeSpan.FromMinutes(5) - TimeSpan.FromTicks(DateTime.UtcNow.Ticks % TimeSpan.FromMinutes(5).Ticks);
        if (toBoundary < TimeSpan.FromSeconds(20)) await Task.Delay(toBoundary + TimeSpan.FromSeconds(1), token);
        var connected = await runtime.ConnectHardwareAsync(request, token);
        Assert.True(connected.Success, connected.ErrorMessage);
        // A four-second run, which the wait above keeps inside one bucket.
        await Task.Delay(TimeSpan.FromSeconds(4), token);
        // Disconnect has to name the runtime id that the connect answered with.
        var disconnected = await runtime.DisconnectHardwareAsync(request with { ExpectedRuntimeId = connected.Runtime!.RuntimeId }, token);
        Assert.True(disconnected.Success, disconnected.ErrorMessage);

        // The usage of the running five minutes is written when the backend stops; the next start (its sign-in
        // restored) reports it.
        await seeded.Connection.DisposeAsync();
        // Started on the same DataRoot, the backend restores its sign-in and reads the stored
        // usage.
        await using var again = await seeded.StandIn.StartBackendAsync(seeded.DataRoot, token);
        var status = await ((IDriverUsageClient)again.Account).ReadDriverUsageStatusAsync(token);
        Assert.True(status.Success, status.ErrorMessage);
        var simulator = Assert.Single(status.Drivers);
        Assert.Equal(("simulator", true, "simulated layout"), (simulator.DriverId, simulator.Configured, simulator.HardwareModel));
        Assert.True(simulator.MessagesThisMonth > 0);
        // Three events in all, whether they are still pending or already uploaded.
        Assert.Equal(3, status.PendingConfigurationEvents + status.PendingUsageEvents + status.UploadedEvents);
    }
}
