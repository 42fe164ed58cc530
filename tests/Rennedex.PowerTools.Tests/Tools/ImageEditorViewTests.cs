/*
 * Exercises RennedexImageEditor through its rendered markup, its pointer and menu handlers, and
 * private state reached by reflection. Each test then checks both the editor's document model and
 * the calls it makes into the mocked JavaScript editor module. Helpers imported statically from
 * EditorModelTests set up that module and read or invoke private members; the local Set writes a
 * private field. Most tests start from RenderEditor, then inject objects into the editor's live
 * document through Doc before driving an action.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Tools;
using static Rennedex.PowerTools.Tests.Tools.EditorModelTests;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>The editor's view, and the C# decisions behind it.</summary>
public class ImageEditorViewTests : BunitContext
{
    /// <summary>
    /// Assigned by RenderEditor; a test that renders the editor itself leaves it unset.
    /// </summary>
    private BunitJSModuleInterop _js = null!;

    public ImageEditorViewTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The empty lambda registers the AI services with their default options.
        Services.AddRennedexAi(_ => { });
    }

    /// <summary>
    /// A misspelt field name makes GetField return null, and SetValue on it then throws a
    /// NullReferenceException.
    /// </summary>
    private static void Set(object o, string field, object? value) =>
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(o, value);

    private IRenderedComponent<RennedexImageEditor> RenderEditor(EditorMode mode = EditorMode.PhotoEditor)
    {
        // The module must be set up before the first render so that the editor's startup calls are
        // recorded on _js.
        _js = EditorModelTests.SetupEditorModule(JSInterop);
        return Render<RennedexImageEditor>(p => p.Add(e => e.EditorMode, mode));
    }

    /// <summary>A 600×400 document whose only layer holds the given objects.</summary>
    private static EditorDocument Doc(IRenderedComponent<RennedexImageEditor> cut, params EditorObject[] objects)
    {
        // The editor's own document is changed in place, so the objects added here are the ones
        // its handlers act on.
        var doc = Get<EditorDocument>(cut.Instance, "_doc");
        (doc.CanvasWidth, doc.CanvasHeight) = (600, 400);
        doc.Layers[0].Objects.AddRange(objects);
        return doc;
    }

    [Fact]
    public void TheViewShowsCanvasTabsAndTools_AToolButtonSetsTheTool_AndCreateStartsTheCanvasWithTheFontsBase()
    {
        var cut = RenderEditor();
        Assert.Equal(2, cut.FindAll(".rennedex-ie-canvas-area canvas").Count);
        Assert.Equal("Untitled 1", cut.Find(".rennedex-ie-tab--active").TextContent.Trim());
        Assert.Equal("Select", cut.Find(".rennedex-ie-tool--active").GetAttribute("data-tool"));

        cut.Find(".rennedex-ie-tool[data-tool=Ellipse]").Click();
        Assert.Equal(EditorTool.Ellipse, Get<EditorTool>(cut.Instance, "_activeTool"));
        Assert.Equal("Ellipse", cut.Find(".rennedex-ie-tool--active").GetAttribute("data-tool"));

        // A modal is open when the editor first renders, and its primary button is Create.
        cut.Find(".rennedex-ie-modal button.rennedex-ie-btn-primary").Click(); // Create
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".rennedex-ie-modal")));
        // Every init call must pass RennedexWebFonts.BaseUrl as its seventh argument.
        cut.WaitForAssertion(() => Assert.All(_js.Invocations["init"], i => Assert.Equal(RennedexWebFonts.BaseUrl, i.Arguments[6])));
    }

    [Fact]
    public async Task CropApply_SizesTheCanvasToTheRectangle_ShiftsTheObjects_AndUndoRestoresBoth()
    {
        var cut = RenderEditor();
        var box = new ShapeObject { X = 100, Y = 80, Width = 50, Height = 40 };
        var path = new PathObject { X = 60, Y = 60, Points = [new(60, 60), new(90, 70)] };
        var doc = Doc(cut, box, path);
        doc.Layers[0].HasMask = true;
        // The pending crop rectangle starts at (50, 20) and measures 300×200.
        foreach (var (field, value) in new[] { ("_pendingCropX", 50.0), ("_pendingCropY", 20.0), ("_pendingCropW", 300.0), ("_pendingCropH", 200.0) })
            Set(cut.Instance, field, value);
        // Setting the flag and re-rendering shows the crop confirmation modal.
        Set(cut.Instance, "_showCropConfirm", true);
        cut.Render();

        cut.FindAll(".rennedex-ie-modal button").Single(b => b.TextContent == "Apply").Click();
        Assert.Equal((300.0, 200.0), (doc.CanvasWidth, doc.CanvasHeight));
        // Objects move back by the crop origin: the box from (100, 80) to (50, 60), and the path
        // point from (60, 60) to (10, 40).
        Assert.Equal((50.0, 60.0, 10.0, 40.0), (box.X, box.Y, path.Points[0].X, path.Points[0].Y));
        // The layer mask is offset by the negated crop origin.
        Assert.Equal((-50.0, -20.0), (doc.Layers[0].MaskOffsetX, doc.Layers[0].MaskOffsetY));
        // The first two resize arguments are skipped; the remaining two are the new canvas size.
        Assert.Equal([300, 200], _js.Invocations["resize"].Last().Arguments.Skip(2).Cast<int>());

        await Call(cut, "Undo");
        // One undo restores the canvas size and every object's position.
        Assert.Equal((600.0, 400.0, 100.0, 80.0, 60.0), (doc.CanvasWidth, doc.CanvasHeight, box.X, box.Y, path.Points[0].X));
        Assert.Equal([600, 400], _js.Invocations["resize"].Last().Arguments.Skip(2).Cast<int>());
    }

    [Theory]
    [InlineData(ShapeType.Rectangle)]
    [InlineData(ShapeType.Ellipse)]
    public async Task DraggingTheBottomRightHandle_ResizesRectanglesAndEllipses(ShapeType type)
    {
        var cut = RenderEditor();
        var shape = new ShapeObject { ShapeType = type, X = 100, Y = 100, Width = 80, Height = 60, IsSelected = true };
        Doc(cut, shape);
        Set(cut.Instance, "_selectedObject", shape);

        // (180, 160) is the shape's bottom-right corner, at X + Width and Y + Height.
        await cut.InvokeAsync(() => cut.Instance.OnPointerDown(180, 160, 0, false));
        await cut.InvokeAsync(() => cut.Instance.OnPointerMove(213, 187, null));
        await cut.InvokeAsync(() => cut.Instance.OnPointerUp(213, 187));
        // Dragging the corner by (33, 27) grows the size from 80×60 to 113×87 and leaves the
        // origin at (100, 100).
        Assert.Equal((100.0, 100.0, 113.0, 87.0), (shape.X, shape.Y, shape.Width, shape.Height));
    }

    [Fact]
    public async Task RemovingTheActiveBanner_ShowsTheNextOne()
    {
        var cut = RenderEditor(EditorMode.BannerEditor);
        var asset = new SharedAsset { Layer = new EditorLayer { Name = "Background" } };
        // ActiveBannerIndex 1 makes B200 the banner on screen.
        var template = new BannerTemplate { SharedAssets = { asset }, ActiveBannerIndex = 1 };
        foreach (var width in new[] { 100, 200, 300 })
            template.Banners.Add(new BannerFormat { Name = $"B{width}", Width = width, Height = 50, LayerRefs = { new() { SharedAssetId = asset.Id } } });
        Set(cut.Instance, "_bannerTemplate", template);
        Set(cut.Instance, "_doc", template.BuildDocumentForBanner(template.Banners[1]));

        await Call(cut, "RemoveBanner", 1);
        Assert.Equal(["B100", "B300"], template.Banners.Select(b => b.Name));
        // Removing the active B200 shows the next one, B300, which is 300 wide.
        Assert.Equal(300, Get<EditorDocument>(cut.Instance, "_doc").CanvasWidth);

        await Call(cut, "RemoveBanner", 0); // a banner before the active one: the active one stays on screen
        // The index drops from 1 to 0 because the list shifted, yet B300 stays on screen.
        Assert.Equal((0, 300.0), (template.ActiveBannerIndex, Get<EditorDocument>(cut.Instance, "_doc").CanvasWidth));
    }

    [Fact]
    public async Task WithSyncEditing_AnEditOfASharedObject_ReachesTheOtherBanners_StaysAfterSwitchingBack_AndIsSaved()
    {
        // The module is set up here directly because this test renders with its own parameters
        // instead of through RenderEditor.
        SetupEditorModule(JSInterop);
        ImageEditorSaveResult? saved = null;
        var cut = Render<RennedexImageEditor>(p => p.Add(e => e.EditorMode, EditorMode.BannerEditor).Add(e => e.PreloadIsatData, Isat())
            .Add(e => e.SaveBehaviour, SaveBehaviour.ReturnAsCallbackEvent).Add(e => e.OnSave, r => saved = r));
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".rennedex-ie-banner-row").Count));
        // A press and release at (60, 50) selects the object under that point, which the later
        // inputs edit.
        await cut.InvokeAsync(() => cut.Instance.OnPointerDown(60, 50, 0, false));
        await cut.InvokeAsync(() => cut.Instance.OnPointerUp(60, 50));
        // The first two common inputs set the position that the assertions read back as X and Y.
        cut.FindAll(".rennedex-ie-props-common input")[0].Change("300");
        cut.FindAll(".rennedex-ie-props-common input")[1].Change("200");
        cut.Find(".rennedex-ie-props-text input[type=color]").Input("#ff0000");

        // Switching to banner 1 and then back to banner 0 must show the edited text on each.
        foreach (var banner in new[] { 1, 0 })
        {
            await cut.InvokeAsync(() => cut.FindAll(".rennedex-ie-banner-row")[banner].Click());
            cut.WaitForAssertion(() => Assert.Equal((300.0, 200.0, "#ff0000"), Get<EditorDocument>(cut.Instance, "_doc").Layers.Single()
                .Objects.OfType<TextObject>().Select(t => (t.X, t.Y, t.Color)).Single()));
        }
        cut.Find(".rennedex-ie-menu-btn").Click(); // File
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".rennedex-ie-menu-list button"), b => b.TextContent == "Save"));
        cut.FindAll(".rennedex-ie-menu-list button").Single(b => b.TextContent == "Save").Click();
        cut.WaitForAssertion(() => Assert.NotNull(saved));
        // The saved file's shared asset holds the edit, not just the open banner's copy.
        var headline = IsatSerializer.DeserializeIsat(saved!.Data)!.SharedAssets.Single().Layer.Objects.Single();
        Assert.Equal((300.0, 200.0, "#ff0000"), (headline.X, headline.Y, headline.Color));
    }

    [Fact]
    public async Task UndoAndRedo_LeaveNoObjectDrawnSelected()
    {
        var cut = RenderEditor();
        var box = new ShapeObject { X = 10, Y = 10, Width = 20, Height = 20 };
        var doc = Doc(cut, box);
        // The move is recorded through the undo stack, so Undo and Redo have a step to act on.
        Get<UndoRedoStack>(cut.Instance, "_undoRedo").Execute(new MoveObjectCommand(box.Id, 10, 10, 50, 50), doc);

        // The selection is set by hand just before each step it checks.
        box.IsSelected = true;
        await Call(cut, "Undo");
        Assert.False(box.IsSelected);
        box.IsSelected = true;
        await Call(cut, "Redo");
        Assert.False(box.IsSelected);
        // Redo reapplies the move, putting X back at 50.
        Assert.Equal(50, box.X);
    }

    [Fact]
    public async Task CloneStampOnAPlacedScaledImage_PaintsInTheImagesPixels_AndAGradientIsClippedToTheSelection()
    {
        var cut = RenderEditor();
        // The photo is drawn at half its source size, so a canvas distance doubles in image
        // pixels.
        var photo = new ImageObject { ImageId = "photo", X = 300, Y = 200, Width = 240, Height = 160, SourceWidth = 480, SourceHeight = 320 };
        Doc(cut, photo);
        // The first call, with true, gives the point copied from; the second paints at (500, 250).
        await Call(cut, "HandleCloneStampDown", 320.0, 350.0, true);
        await Call(cut, "HandleCloneStampDown", 500.0, 250.0, false);
        await Call(cut, "EndCloneStamp");
        var stamp = System.Text.Json.JsonSerializer.SerializeToElement(_js.Invocations["cloneStampPaint"].Single().Arguments.Skip(3).Take(3).ToArray());
        // The paint point in image pixels is ((500 − 300) × 2, (250 − 200) × 2) = (400, 100). The
        // offset to the source is ((320 − 500) × 2, (350 − 250) × 2) = (−360, 200).
        Assert.Equal("[[{\"X\":400,\"Y\":100}],-360,200]", stamp.GetRawText());

        // A three-point selection polygon clips the gradient dragged from x = 10 to x = 90.
        Set(cut.Instance, "_activeSelectionPolygon", new List<PathPoint> { new(10, 20), new(90, 20), new(90, 60) });
        Set(cut.Instance, "_gradientStartX", 10.0);
        Set(cut.Instance, "_dragLastX", 90.0);
        await Call(cut, "EndGradientDrag", 90.0, 0.0);
        var clip = System.Text.Json.JsonSerializer.SerializeToElement(_js.Invocations["renderGradientToImage"].Single().Arguments[^1]);
        // The clip polygon reaches the module as the last argument, with lower-case x and y keys.
        Assert.Equal("[{\"x\":10,\"y\":20},{\"x\":90,\"y\":20},{\"x\":90,\"y\":60}]", clip.GetRawText());
    }

    [Fact]
    public async Task CloneStampOnAShapesLayer_FlattensIt_AndUndoPutsTheShapesBack()
    {
        var cut = RenderEditor();
        // Results set up for the flatten and paint calls give the editor image data to store.
        _js.Setup<string>("flattenLayerToImage", _ => true).SetResult("flat");
        _js.Setup<string>("cloneStampPaint", _ => true).SetResult("before");
        var box = new ShapeObject { X = 100, Y = 80, Width = 50, Height = 40 };
        var doc = Doc(cut, box);
        await Call(cut, "HandleCloneStampDown", 110.0, 90.0, true);
        await Call(cut, "HandleCloneStampDown", 300.0, 200.0, false);
        await Call(cut, "EndCloneStamp");
        // Painting on a shapes layer replaces its objects with one image.
        Assert.IsType<ImageObject>(Assert.Single(doc.Layers[0].Objects));

        await Call(cut, "Undo");
        await Call(cut, "Undo");
        // Two undos bring back the very same box instance, not a copy.
        Assert.Same(box, Assert.Single(doc.Layers[0].Objects));
    }
}
