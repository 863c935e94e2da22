/*
 * Runs the layout editor end to end in a headless Avalonia window against a backend started from
 * CloudStandIn. The editor is opened once signed out, then twice signed in on the same layout.
 * Pieces are placed by call and by a simulated mouse click, two undos are checked, the second
 * editor's placement is refused, and what the save stored is read back through a fresh surface.
 * Every open goes through the local OpenAsync helper. All surfaces share one selection scope and
 * one session context, and the temporary home folder is deleted in finally whatever the outcome.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.ViewModels;
using Xunit;

namespace RenvaTor.Tests;

// The layout editor (LayoutEditorSurface over MainViewModel, built as DesktopApplicationSession builds it) over a
// backend signed in to the cloud stand-in, whose editor area keeps the panels and cells the editor writes.
public sealed class LayoutEditorCloudTests
{
    [AvaloniaFact]
    public async Task TheEditorPlacesPiecesUndoesOneSavesAndReopensThemThroughTheStandIn()
    {
        var token = TestContext.Current.CancellationToken;
        // A new GUID in "N" form (32 hex digits, no dashes) gives each run its own data folder, so
        // runs never see each other's backend files.
        var home = Path.Combine(Path.GetTempPath(), "renvator-editor-" + Guid.NewGuid().ToString("N"));
        var layoutId = Guid.NewGuid();
        // The element type table next to the test binaries fills the palette, and the single
        // --layout argument gives the organization exactly one layout, Valley Line, under
        // layoutId.
        await using var standIn = await CloudStandIn.StartAsync(token,
            "--element-types=" + Path.Combine(AppContext.BaseDirectory, "element-types.tsv"), $"--layout={layoutId:D}:Valley Line");
        try
        {
            await using var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            // Created once and passed to every surface, writer and lock below, so all editors
            // opened in this test share one selection scope and one session context.
            using var scope = new DesktopNativeSelectionScope(connection.Simulation);
            var sessionContext = new NativeSessionContextCoordinator(connection.Simulation, profileChoice: new NativeSessionProfileChoice());

            // The editor opens the first of the organization's layouts; the surface is built as the session builds it.
            async Task<(LayoutEditorSurface, MainViewModel, Window)> OpenAsync()
            {
                var surface = new LayoutEditorSurface(new NativeLayoutCatalog(connection.Account),
                    new NativeLayoutEditorCatalog(connection.Account), new NativeElementPaletteCatalog(connection.Account),
                    new NativeLayoutEditorWriter(connection.Account, new NativeHardwareConnectionCatalog(connection.Account), scope, sessionContext),
                    scope, sessionLock: new NativeLayoutSessionLock(connection.Account, new NativeOpsSessionCatalog(connection.Account), sessionContext));
                var window = new Window { Content = surface.CreateView() };
                window.Show();
                await surface.ActivateAsync(new DesktopSurfaceActivation(
                    new MainMenuActionRequest(MainMenuAction.OpenLayoutEditor), new DesktopScope(1, Guid.NewGuid(), null, 1)), token);
                // Model is only read after ActivateAsync. Awaiting Ready and SessionLockReady lets
                // the layout load and its session lock settle before any caller reads Status or
                // places a piece.
                var model = surface.Model!;
                await model.Ready;
                await surface.SessionLockReady!;
                return (surface, model, window);
            }

            // Signed out, the editor lists no layout, and Save is refused in words.
            var (signedOut, empty, emptyWindow) = await OpenAsync();
            // With no layout listed, SaveAsync writes nothing and only sets Status.
            await empty.SaveAsync();
            Assert.Equal("Open a layout before saving.", empty.Status);
            emptyWindow.Close();
            await signedOut.DisposeAsync();

            // From here on the connection's account is signed in, so the OpenAsync calls below see
            // the organization's layouts.
            var signedIn = await connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(signedIn.Success, signedIn.ErrorMessage);
            var (first, editor, firstWindow) = await OpenAsync();
            // Valley Line starts without a panel; CreatePanelAsync adds the Yard panel that every
            // placement below goes on.
            Assert.Equal("'Valley Line' has no switchboard panel yet.", editor.Status);
            await editor.CreatePanelAsync("Yard");
            // A second editor open on the same (still empty) panel: its placement on a place the first fills is refused.
            var (second, stale, secondWindow) = await OpenAsync();

            var straight = Assert.Single(editor.Palette.Elements, element => element.Code == "straight");
            var signal = Assert.Single(editor.Palette.Elements, element => element.Code == "signal-3-aspect");
            // Row 2, column 3; this single cell is the reference the click below is measured from.
            await editor.PlaceArmedAtAsync(2, 3, straight);
            // Straight track armed in the palette, a click on the empty cell beside it places the next piece.
            editor.Palette.SelectedElement = straight;
            var canvas = firstWindow.GetVisualDescendants().OfType<TrackEditorControl>().Single();
            // CellScreenRect gives the placed cell's rectangle on the canvas. Its centre moved one
            // cell width to the right is the centre of row 2, column 4, translated into window
            // coordinates for the simulated mouse.
            var placed = canvas.CellScreenRect(editor.Editor.AllCells().Single().CellId)!.Value;
            var beside = canvas.TranslatePoint(placed.Center + new Vector(placed.Width, 0), firstWindow)!.Value;
            firstWindow.MouseDown(beside, MouseButton.Left);
            firstWindow.MouseUp(beside, MouseButton.Left);
            // The click is handled asynchronously, so the test polls until the second cell appears
            // instead of asserting at once.
            await SeededSimulationTests.Until(() => editor.Editor.CellCount == 2);
            // The signal at row 1, column 4 is placed only to be undone, leaving the two
            // straights.
            await editor.PlaceArmedAtAsync(1, 4, signal);
            Assert.Equal("Placed 1 cell(s). Save to derive the graph.", editor.Status);
            await editor.UndoAsync();
            Assert.Equal("Undo: draw 1 cell(s).", editor.Status);
            // A block marker drawn over the two straight pieces flags them as its segments; its undo clears the flag again.
            var blockMarker = Assert.Single(editor.Palette.Elements, element => element.Code == "block-marker");
            // Committed directly as a DrawResult holding one placement, taking the band from the
            // palette's block-marker entry.
            await editor.CommitPlacementsAsync(new DrawResult(
                [new EditorPlacement(3, 2, "block-marker", blockMarker.Band, 0, Guid.NewGuid(), null)], []));
            Assert.Equal("Placed 1 cell(s). Save to derive the graph.", editor.Status);
            Assert.Contains(editor.Editor.AllCells(), cell => cell.IsBlockSegment);
            await editor.UndoAsync();
            // After the undo only the two straights remain, both with the segment flag cleared;
            // the marker and the undone signal are gone.
            Assert.Equal([(2, 3, "straight", false), (2, 4, "straight", false)],
                editor.Editor.AllCells().Select(cell => (cell.Row, cell.Col, cell.Code, cell.IsBlockSegment)));

            // This editor still holds the panel as it was before any placement. Its curve at row
            // 2, column 3 collides with the first editor's straight, and the status names column
            // before row.
            await stale.PlaceArmedAtAsync(2, 3, Assert.Single(stale.Palette.Elements, element => element.Code == "curve"));
            Assert.Equal("Column 3, row 2 of 'Yard' already holds an element of that kind.", stale.Status);

            await editor.SaveAsync();
            // Two straight cells save as two nodes and one edge, with both cells patched.
            Assert.Equal("Saved. Graph: 2 node(s), 1 edge(s), 2 cell(s) patched.", editor.Status);
            firstWindow.Close();
            secondWindow.Close();
            // Both surfaces are released before the reopen, so the next open starts from what the
            // save stored.
            await first.DisposeAsync();
            await second.DisposeAsync();

            var (reopened, again, window) = await OpenAsync();
            // A fresh surface reads back only what was saved: the two straights, with nothing left
            // of the undone signal or marker.
            Assert.Equal("Opened 'Valley Line', 2 cells.", again.Status);
            Assert.Equal([(2, 3, "straight"), (2, 4, "straight")],
                again.Editor.AllCells().Select(cell => (cell.Row, cell.Col, cell.Code)));
            window.Close();
            await reopened.DisposeAsync();
        }
        finally
        {
            // An IOException during cleanup is ignored, so the test's own result is what gets
            // reported.
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
