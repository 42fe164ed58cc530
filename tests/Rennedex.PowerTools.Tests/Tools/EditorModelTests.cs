using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Ai;
using Rennedex.PowerTools.Ai.Abstractions;
using Rennedex.PowerTools.Components.Tools;
using Rennedex.PowerTools.Tests.Controls;

namespace Rennedex.PowerTools.Tests.Tools;

/// <summary>
/// Covers the editor and banner models: undo/redo, .isai/.isat round trips, merges and the editor's
/// handlers.
/// </summary>
public class EditorModelTests : BunitContext
{
    private const string Js = "./_content/Rennedex.PowerTools.Blazor/js/";

    public EditorModelTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The editor needs AI services registered; none are configured.
        Services.AddRennedexAi(_ => { });
    }

    // ── helpers: private fields and handlers are reached by name (ImageEditorViewTests uses them too) ──
    internal static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    /// <summary>
    /// The method must return Task, or the cast fails. An overloaded name makes GetMethod throw.
    /// </summary>
    internal static Task Call<T>(IRenderedComponent<T> cut, string method, params object[] args) where T : IComponent =>
        cut.InvokeAsync(() => (Task)typeof(T).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(cut.Instance, args)!);

    private (IRenderedComponent<RennedexImageEditor>, BunitJSModuleInterop) RenderEditor()
    {
        var js = SetupEditorModule(JSInterop);
        // The merged layer's image id comes back as "merged".
        js.Setup<string?>("mergeLayers", _ => true).SetResult("merged");
        return (Render<RennedexImageEditor>(), js);
    }

    /// <summary>The editor's module, answering getFileState (a private record the editor reads on its first render).</summary>
    internal static BunitJSModuleInterop SetupEditorModule(BunitJSInterop interop)
    {
        var js = interop.SetupModule(Js + "rennedexImageEditor.js");
        // The editor reads this private record on its first render; with no file handle, there is
        // no file to restore.
        MapTests.Returns(js, "getFileState", typeof(RennedexImageEditor).GetNestedType("FileStateResult", BindingFlags.NonPublic)!,
            """{"hasHandle":false,"fileName":"","hasFileSystemAccess":false}""");
        return js;
    }

    /// <summary>
    /// Layers appear in list order; positions use "0.#", so 20 prints "20" and 12.5 prints "12.5".
    /// </summary>
    private static string Sig(EditorDocument d) => string.Join(" | ", d.Layers.Select(l =>
        l.Name + ":" + string.Join(",", l.Objects.Select(o => $"{o.ObjectType}@{o.X:0.#},{o.Y:0.#}"))));

    private static ShapeObject Box(double x, double w) => new() { X = x, Y = 10, Width = w, Height = 20 };

    // ── Job 1: undo/redo of layer and object commands ──
    [Fact]
    public void Job1_LayerAndObjectCommands_UndoToTheStart_AndRedoToTheEnd()
    {
        var doc = new EditorDocument();
        doc.AddLayer("Background");
        var stack = new UndoRedoStack();
        var top = new EditorLayer { Name = "Top" };
        ShapeObject a = Box(0, 10), b = Box(15, 10), c = Box(40, 20);
        var before = Sig(doc);

        stack.Execute(new AddLayerCommand(top), doc);
        foreach (var s in new[] { a, b, c }) stack.Execute(new AddObjectCommand(s, top.Id), doc);
        stack.Execute(new ReorderLayerCommand(1, 0), doc);
        stack.Execute(new DistributeObjectsCommand(DistributionType.Horizontal, [a, b, c]), doc);
        Assert.Equal(20, b.X); // gap (60 - 40) / 2 after the first object's right edge
        // a is aligned to c's right edge at 60, so a.X becomes 60 - 10 = 50.
        stack.Execute(new AlignObjectsCommand(AlignmentType.Right, [a, c]), doc);
        stack.Execute(new MoveObjectCommand(b.Id, b.X, b.Y, 100, 50), doc);
        // doc.Layers[1] is read while the list is built, before the composite runs. The merge
        // therefore removes both original layers.
        stack.Execute(new CompositeCommand("Merge", [new AddLayerCommand(new EditorLayer { Name = "Merged" }),
            new RemoveLayerCommand(top.Id), new RemoveLayerCommand(doc.Layers[1].Id)]), doc);
        var after = Sig(doc);
        Assert.Equal("Merged:", after);

        // State 0 undoes every command; RedoCount then counts all of them, so going to it redoes
        // everything.
        stack.GoToState(0, doc);
        Assert.Equal(before, Sig(doc));
        stack.GoToState(stack.RedoCount, doc);
        Assert.Equal(after, Sig(doc));
        // Undoing only the composite brings back both layers, with the positions they had after
        // the align and the move.
        stack.Undo(doc);
        Assert.Equal("Top:shape@50,10,shape@100,50,shape@40,10 | Background:", Sig(doc));
    }

    // ── Job 2: .isai save and load; .isat templates ──
    private static EditorDocument EditedDocument()
    {
        // The document touches groups, masks, adjustments, effects, filters and every object kind,
        // so the round trip covers them all.
        var doc = new EditorDocument { CanvasWidth = 640, CanvasHeight = 480, BackgroundColor = "#102030" };
        var group = new EditorLayerGroup { Name = "Art" };
        doc.Groups.Add(group);
        var path = new PathObject { X = 5, Y = 5, Width = 90, Height = 40, IsClosed = true,
            BezierNodes = [new() { X = 5, Y = 5, Cp2X = 30, Cp2Y = 0 }, new() { X = 95, Y = 45, IsSmooth = true }] };
        var layer = new EditorLayer
        {
            Name = "Art", GroupId = group.Id, BlendMode = BlendMode.Screen, Opacity = 0.8,
            HasMask = true, MaskImageId = "mask1", MaskOffsetX = 3, IsMaskLinked = false,
            AdjBrightness = 20, AdjCurvesRgb = [new() { X = 0, Y = 10 }, new() { X = 255, Y = 240 }],
            Effects = new LayerEffects { DropShadow = new() { Enabled = true, Blur = 4 } },
            SmartFilters = [new() { Type = "Vignette", Parameters = { ["strength"] = 50.0 } }],
            Objects =
            {
                path,
                new TextObject { Text = "Along", FontFamily = "Serif", FontSize = 30, AutoFitText = true, AttachedPathId = path.Id.ToString("N") },
                new ShapeObject { ShapeType = ShapeType.Ellipse, FillColor = "#f00", FillImageId = "fill1", CornerRadius = 6 },
                new ImageObject { ImageId = "img1", SourceWidth = 64, SourceHeight = 32, Crop = new() { Width = 32, Height = 32 }, FlipH = true },
                new WebComponentObject { ComponentType = WebComponentType.Dropdown, Options = ["a", "b"], SelectedIndex = 1 },
            },
        };
        doc.Layers.Add(layer);
        return doc;
    }

    [Fact]
    public void Job2_AnEditedDocument_SavesToIsai_AndLoadsBackUnchanged()
    {
        var doc = EditedDocument();
        var bytes = IsatSerializer.SerializeIsaiToBytes(IsatSerializer.BuildIsaiDocument(doc, "1.0.0", new() { ["Serif"] = "/fonts/serif.woff2" }));

        var loaded = IsatSerializer.BuildEditorDocument(IsatSerializer.DeserializeIsai(bytes)!);
        var again = IsatSerializer.SerializeIsaiToBytes(IsatSerializer.BuildIsaiDocument(loaded, "1.0.0", new() { ["Serif"] = "/fonts/serif.woff2" }));
        // Saving the loaded document again gives identical text, so the file lost nothing.
        Assert.Equal(Encoding.UTF8.GetString(bytes), Encoding.UTF8.GetString(again));
        Assert.Equal(doc.Layers[0].Objects.Select(o => o.Id), loaded.Layers[0].Objects.Select(o => o.Id));
        Assert.Equal(doc.Groups[0].Id, loaded.Layers[0].GroupId);

        HashSet<string> images = [], masks = [];
        IsatSerializer.CollectImageIds(loaded.Layers[0], images, masks);
        // HashSet order is undefined, hence Order(). Fill and image ids are collected apart from
        // mask ids.
        Assert.Equal(["fill1", "img1"], images.Order());
        Assert.Equal(["mask1"], masks);
        // Input that isn't JSON yields null rather than an exception.
        Assert.Null(IsatSerializer.DeserializeIsai("not json"u8.ToArray()));
    }

    [Fact]
    public void Saved_TextKeepsAutoFitAndItsPath_BecauseObjectIdsSurviveTheFile()
    {
        var loaded = IsatSerializer.BuildEditorDocument(IsatSerializer.DeserializeIsai(
            IsatSerializer.SerializeIsaiToBytes(IsatSerializer.BuildIsaiDocument(EditedDocument(), null, new())))!);

        var text = loaded.Layers[0].Objects.OfType<TextObject>().Single();
        Assert.True(text.AutoFitText);
        // The attached path id resolves to the loaded path object itself, because ids are kept in
        // the file.
        Assert.Same(loaded.Layers[0].Objects[0], loaded.Layers[0].Objects.OfType<PathObject>().Single(p => p.Id.ToString("N") == text.AttachedPathId));
    }

    /// <summary>
    /// The X override applies only to the leaderboard's layer reference.
    /// </summary>
    internal static byte[] Isat(double? overrideX = null)
    {
        var headline = new TextObject { X = 40, Y = 30, Width = 200, Height = 50, Text = "Sale" };
        var isat = new IsatDocument
        {
            SharedAssets = [new() { Id = Guid.NewGuid().ToString("N"), Name = "Headline",
                Layer = IsatSerializer.SerializeLayerToIsai(new EditorLayer { Name = "Headline", Objects = { headline } }) }],
        };
        foreach (var (name, w, h) in new[] { ("Facebook Feed", 1200, 628), ("Instagram Story", 1080, 1920), ("Leaderboard", 728, 90) })
            isat.Banners.Add(new() { Id = Guid.NewGuid().ToString("N"), Name = name, Width = w, Height = h, BackgroundColor = "#eee",
                LayerRefs = [new() { SharedAssetId = isat.SharedAssets[0].Id, OverrideX = name == "Leaderboard" ? overrideX : null }] });
        return JsonSerializer.SerializeToUtf8Bytes(isat, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    // ── Job 3: banner model ──
    [Fact]
    public void Job3_ATemplateBuildsOneDocumentPerBanner_SharedAssetsSync_AndSocialSpecsResolvePerFormat()
    {
        // Each banner builds its own document at its own size from the same shared layer.
        var template = IsatSerializer.BuildBannerTemplate(IsatSerializer.DeserializeIsat(Isat())!);
        var docs = template.Banners.Select(b => template.BuildDocumentForBanner(b)).ToList();
        Assert.Equal([(1200.0, 628.0), (1080, 1920), (728, 90)], docs.Select(d => (d.CanvasWidth, d.CanvasHeight)));
        Assert.All(docs, d => Assert.Equal("Sale", d.Layers.Single().Objects.OfType<TextObject>().Single().Text));

        var specs = template.Banners.Select(BannerSocialProviderRegistry.Resolve).ToList();
        Assert.Equal((BannerSocialProvider.Facebook, BannerFrameLayout.Feed), (specs[0]!.Provider, specs[0]!.Layout));
        Assert.Contains(specs[0]!.Fields, f => f.Name == "primary_text" && f.RecommendedLength == 125);
        Assert.Equal((BannerSocialProvider.Instagram, BannerFrameLayout.Story), (specs[1]!.Provider, specs[1]!.Layout));
        Assert.Null(specs[2]);

        var logo = new SharedAsset { Name = "Logo", Layer = new EditorLayer { Name = "Logo", Objects = { Box(0, 50) } } };
        var stack = new UndoRedoStack();
        stack.Execute(new BannerAddSharedAssetCommand(template, logo, "Add logo"), docs[0]);
        // Without copyShared every banner reads the shared layer itself, so a direct edit shows in
        // all of them. Layers[1] is the logo added above the headline.
        logo.Layer.Objects[0].X = 12; // an edit of the shared asset reaches every banner
        Assert.All(template.Banners, b => Assert.Equal(12, template.BuildDocumentForBanner(b).Layers[1].Objects[0].X));
        // The command acts on the template, so undoing it against one document removes the logo
        // from every banner.
        stack.Undo(docs[0]);
        Assert.All(template.Banners, b => Assert.Single(template.BuildDocumentForBanner(b).Layers));
    }

    [Fact]
    public void ProducerBannerDocuments_HoldCopiesOfTheSharedLayer_WithTheirOverrides_SoAnEditStaysInOneBanner_AndRebuildResets()
    {
        var template = IsatSerializer.BuildBannerTemplate(IsatSerializer.DeserializeIsat(Isat(overrideX: 500))!);
        // With copyShared each document holds its own copy, so edits don't leak into the template
        // or other banners.
        var feed = template.BuildDocumentForBanner(template.Banners[0], copyShared: true);
        var story = template.BuildDocumentForBanner(template.Banners[1], copyShared: true);

        feed.Layers[0].Objects.OfType<TextObject>().Single().Text = "Edited";
        Assert.Equal("Sale", story.Layers[0].Objects.OfType<TextObject>().Single().Text);
        Assert.Equal("Sale", template.SharedAssets[0].Layer.Objects.OfType<TextObject>().Single().Text);
        Assert.Equal("Sale", template.BuildDocumentForBanner(template.Banners[0], copyShared: true).Layers[0].Objects.OfType<TextObject>().Single().Text);

        // Only the leaderboard carries the 500 override; the others keep the asset's 40.
        Assert.Equal(500, template.BuildDocumentForBanner(template.Banners[2], copyShared: true).Layers[0].Objects[0].X);
        Assert.Equal(40, story.Layers[0].Objects[0].X);
        Assert.Equal(40, template.SharedAssets[0].Layer.Objects[0].X);
    }

    // ── Through the editor and the producer ──
    [Fact]
    public void RemovingOrMovingALayerBelowTheActiveOne_KeepsThatLayerActive()
    {
        var doc = new EditorDocument();
        foreach (var name in new[] { "Sky", "Hills", "House", "Caption" }) doc.AddLayer(name);
        // Index 2 is House.
        doc.ActiveLayerIndex = 2;
        var stack = new UndoRedoStack();

        // Removing Sky shifts House from index 2 to 1; the active index must follow it.
        stack.Execute(new RemoveLayerCommand(doc.Layers[0].Id), doc);
        Assert.Equal("House", doc.ActiveLayer.Name);
        stack.Execute(new ReorderLayerCommand(0, 2), doc); // Hills dragged to the top
        Assert.Equal("House", doc.ActiveLayer.Name);
        stack.Undo(doc);
        Assert.Equal("House", doc.ActiveLayer.Name);
    }

    [Fact]
    public void UndoingTheAddOfAnAssetTheTemplateAlreadyHeld_KeepsTheAsset()
    {
        var template = IsatSerializer.BuildBannerTemplate(IsatSerializer.DeserializeIsat(Isat())!);
        var stack = new UndoRedoStack();
        // The asset is already in the template, so undoing this add must not remove it.
        stack.Execute(new BannerAddSharedAssetCommand(template, template.SharedAssets[0], "Add headline"), new EditorDocument());
        stack.Undo(new EditorDocument());
        Assert.Single(template.SharedAssets);
        Assert.All(template.Banners, b => Assert.Single(template.BuildDocumentForBanner(b).Layers));
    }

    [Fact]
    public async Task MergeDownAndMergeVisible_LeaveOnlyTheResult_AndHandTheRendererTheAdjustments()
    {
        var (cut, js) = RenderEditor();
        var doc = Get<EditorDocument>(cut.Instance, "_doc");
        doc.Layers.Add(new EditorLayer { Name = "Top", AdjBrightness = 40, Objects = { Box(0, 10) } });
        // With Top active, MergeDown merges it into Background.
        doc.ActiveLayerIndex = 1;

        await Call(cut, "MergeDown");
        var merged = Assert.Single(doc.Layers);
        Assert.Equal("merged", Assert.IsType<ImageObject>(Assert.Single(merged.Objects)).ImageId);
        // Argument 1 lists the layers sent to the renderer; entry 1 is Top, which carries the
        // brightness of 40.
        var sent = JsonSerializer.SerializeToElement(js.Invocations["mergeLayers"].Single().Arguments[1]);
        Assert.Equal(40, sent[1].GetProperty("adjustments").GetProperty("brightness").GetInt32());

        Get<UndoRedoStack>(cut.Instance, "_undoRedo").Undo(doc);
        Assert.Equal(["Background", "Top"], doc.Layers.Select(l => l.Name));
        await Call(cut, "MergeVisibleLayers");
        Assert.Equal("Merged Visible", Assert.Single(doc.Layers).Name);
    }

    [Fact]
    public async Task MergeDownAndMergeVisible_UndoAndRedo_KeepTheLayerOrder()
    {
        var (cut, _) = RenderEditor();
        var doc = Get<EditorDocument>(cut.Instance, "_doc");
        doc.Layers[0].Name = "Sky";
        foreach (var name in new[] { "Hills", "House", "Caption" })
            doc.Layers.Add(new EditorLayer { Name = name, Objects = { Box(0, 10) } });
        // House is active, so MergeDown folds it into Hills, and the result keeps the Hills name.
        doc.ActiveLayerIndex = 2;
        string[] all = ["Sky", "Hills", "House", "Caption"];

        await Call(cut, "MergeDown");
        Assert.Equal(["Sky", "Hills", "Caption"], doc.Layers.Select(l => l.Name));
        await Call(cut, "Undo");
        Assert.Equal(all, doc.Layers.Select(l => l.Name));
        await Call(cut, "Redo");
        Assert.Equal(["Sky", "Hills", "Caption"], doc.Layers.Select(l => l.Name));

        await Call(cut, "Undo");
        // Hills is hidden, so Sky, House and Caption merge into one layer and Hills stays on its
        // own.
        doc.Layers[1].IsVisible = false;
        await Call(cut, "MergeVisibleLayers");
        Assert.Equal(["Merged Visible", "Hills"], doc.Layers.Select(l => l.Name));
        await Call(cut, "Undo");
        Assert.Equal(all, doc.Layers.Select(l => l.Name));
    }

    [Fact]
    public async Task Undo_UploadsTheBeforePixels_OfACloneStamp_AndOfAMaskScaledInsideAComposite()
    {
        var (cut, js) = RenderEditor();
        var stack = Get<UndoRedoStack>(cut.Instance, "_undoRedo");
        // Pushed without running, so only undo and redo upload the stored pixels.
        stack.Push(new CloneStampCommand(Guid.NewGuid(), "img1", "stamp-before", "stamp-after"));
        stack.Push(new CompositeCommand("Resize", [new ResizeObjectCommand(Guid.NewGuid(), 0, 0, 1, 1, 0, 0, 2, 2),
            new MaskPaintCommand("Scale mask", "mask1", "mask-before") { AfterBase64 = "mask-after" }]));

        // The first undo reverts the composite's mask, the second the stamp, and the redo
        // reapplies the stamp.
        await Call(cut, "Undo");
        await Call(cut, "Undo");
        await Call(cut, "Redo");
        Assert.Equal(["mask1=mask-before", "img1=stamp-before", "img1=stamp-after"],
            js.Invocations["uploadImageFromBase64"].Select(i => $"{i.Arguments[0]}={i.Arguments[1]}"));
    }

    [Fact]
    public async Task SmartFilterHandlers_WriteTheKeysTheDefaultsUse()
    {
        var (cut, _) = RenderEditor();
        await Call(cut, "AddSmartFilter", "Sepia");
        await Call(cut, "AddSmartFilter", "Vignette");
        var filters = Get<EditorDocument>(cut.Instance, "_doc").ActiveLayer.SmartFilters;

        // Sepia writes "intensity" and Vignette writes "strength"; OnStrengthApply overwrites the
        // same key rather than adding one.
        await Call(cut, "OnSepiaFilterChanged", filters[0], new ChangeEventArgs { Value = "30" });
        await Call(cut, "OnVignetteFilterChanged", filters[1], new ChangeEventArgs { Value = "70" });
        await Call(cut, "OnStrengthApply", filters[1], new ChangeEventArgs { Value = "75" });
        Assert.Equal(["intensity=30"], filters[0].Parameters.Select(p => $"{p.Key}={p.Value}"));
        Assert.Equal(["strength=75"], filters[1].Parameters.Select(p => $"{p.Key}={p.Value}"));
    }

    [Fact]
    public async Task ProducerAiUndo_RestoresTheImageItReplaced()
    {
        var js = JSInterop.SetupModule(Js + "rennedexBannerProducer.js");
        // The uploaded AI image reports a 300 × 200 size.
        js.Setup<int[]>("uploadImage", _ => true).SetResult([300, 200]);
        var isat = IsatSerializer.DeserializeIsat(Isat())!;
        isat.SharedAssets[0].Layer.Objects.Add(new IsaiObject { Type = "image", ImageId = "photo", SourceWidth = 64, SourceHeight = 48 });
        var cut = Render<RennedexBannerProducer>();
        await Call(cut, "LoadIsatDocument", isat);
        // Reads the private banner states and takes the first banner's resolved document.
        ImageObject Image() => Get<System.Collections.IList>(cut.Instance, "_bannerStates").Cast<object>().Select(s =>
            (EditorDocument)s.GetType().GetProperty("ResolvedDocument")!.GetValue(s)!).First().Layers[0].Objects.OfType<ImageObject>().Single();

        await Call(cut, "HandleAiImageResponse", new AiImage([1, 2, 3], "image/png", null, null));
        Assert.Equal((300, 200), (Image().SourceWidth, Image().SourceHeight));
        await Call(cut, "UndoAiChanges");
        Assert.Equal(("photo", 64, 48), (Image().ImageId, Image().SourceWidth, Image().SourceHeight));
    }

    [Fact]
    public async Task NumberInputs_ReadADecimalPoint_UnderADecimalCommaCulture()
    {
        var (cut, _) = RenderEditor();
        var shape = new ShapeObject { Width = 40, Height = 20 };
        Get<EditorDocument>(cut.Instance, "_doc").ActiveLayer.Objects.Add(shape);
        // Set by reflection, so the width and stroke setters act on this shape.
        typeof(RennedexImageEditor).GetField("_selectedObject", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(cut.Instance, shape);
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE "." is the group separator, so a culture-bound parse would read "1.5" as 15.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            await Call(cut, "SetShapeStrokeWidth", new ChangeEventArgs { Value = "1.5" });
            await Call(cut, "SetObjectWidth", new ChangeEventArgs { Value = "10.5" });
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal((1.5, 10.5), (shape.StrokeWidth, shape.Width));
    }
}
