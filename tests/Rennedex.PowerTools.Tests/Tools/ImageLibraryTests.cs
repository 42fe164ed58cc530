using System.Text.Json;
using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Tests.Tools;

public class ImageLibraryTests : BunitContext
{
    private readonly BunitJSModuleInterop _js;

    public ImageLibraryTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Invocations are recorded here only when this path matches the one the component imports.
        _js = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexImageLibrary.js");
    }

    /// <summary>
    /// Every fifth item is named house-NN and the rest photo-NN. Later indexes are added later, so
    /// item 30 is the newest.
    /// </summary>
    private static List<ImageLibraryItem> Items(int count) => Enumerable.Range(1, count).Select(i => new ImageLibraryItem
    {
        Url = $"img/{i}.png", Name = i % 5 == 0 ? $"house-{i:00}" : $"photo-{i:00}", MimeType = "image/png",
        FileSizeBytes = i * 100, DateAdded = new DateTime(2026, 1, 1).AddDays(i)
    }).ToList();

    private static List<string> Names(IRenderedComponent<RennedexImageLibrary> cut) =>
        cut.FindAll(".rennedex-il-item-name").Select(n => n.TextContent.Trim()).ToList();

    [Fact]
    public void Library_FiltersSortsAndPages_SwitchesView_AndHandsBackTheChosenItems()
    {
        ImageLibrarySelection? chosen = null;
        var cut = Render<RennedexImageLibrary>(p => p.Add(l => l.Items, Items(30)).Add(l => l.PageSize, 25).Add(l => l.OnImageChosen, s => chosen = s));
        // 30 items with a page size of 25 fill page one.
        Assert.Equal(25, Names(cut).Count);
        Assert.Equal("house-30", Names(cut)[0]); // newest first

        cut.Find(".rennedex-il-filter").Input("house");
        // The filter matches on the name, and the results keep the newest-first order.
        Assert.Equal(["house-30", "house-25", "house-20", "house-15", "house-10", "house-05"], Names(cut));
        cut.Find(".rennedex-il-filter").Input("");
        cut.Find(".rennedex-il-toolbar .rennedex-il-select").Change(nameof(ImageLibrarySortOrder.NameAsc));
        // "house" sorts before "photo" by name.
        Assert.Equal("house-05", Names(cut)[0]);
        cut.FindAll(".rennedex-il-pager button")[^1].Click();
        // The last pager button leads to the final page, which holds the remaining 30−25=5 items.
        Assert.Equal(5, Names(cut).Count);
        // The second view button switches to the list view; the first switches back to the grid.
        cut.FindAll(".rennedex-il-toolbar-center button")[1].Click();
        Assert.NotEmpty(cut.FindAll(".rennedex-il-list"));
        cut.FindAll(".rennedex-il-toolbar-center button")[0].Click();

        // In the default selection mode, clicking a second item adds it instead of replacing the
        // first.
        cut.FindAll(".rennedex-il-item")[0].Click();
        cut.FindAll(".rennedex-il-item")[1].Click();
        cut.Find(".rennedex-il-btn-primary").Click();
        Assert.Equal(2, chosen!.SelectedItems.Count);

        cut.Render(p => p.Add(l => l.SelectionMode, ImageLibrarySelectionMode.Single));
        // In Single mode a double-click chooses just that item.
        cut.FindAll(".rennedex-il-item")[2].DoubleClick();
        Assert.Single(chosen.SelectedItems);
    }

    [Fact]
    public void Library_DownloadsOneImageUnderItsName_AndSeveralAsAZip()
    {
        var items = Items(3);
        items[0].Name = "cover";
        var cut = Render<RennedexImageLibrary>(p => p.Add(l => l.Items, items));
        cut.FindAll(".rennedex-il-item").Single(i => i.TextContent.Contains("cover")).Click();
        cut.Find(".rennedex-il-btn[title='Download image']").Click();
        // The download uses the item's URL and saves it under its name plus ".png".
        Assert.Equal(["img/1.png", "cover.png"], _js.Invocations["downloadImage"].Single().Arguments);

        // Clicking another item adds it to the selection, and the toolbar then offers the ZIP
        // download.
        cut.FindAll(".rennedex-il-item").Single(i => i.TextContent.Contains("photo-02")).Click();
        cut.Find(".rennedex-il-btn[title='Download as ZIP']").Click();
        var zip = _js.Invocations["downloadAsZip"].Single().Arguments;
        Assert.Equal("images.zip", zip[1]);
        // Web options read the camel-cased property; names are sorted because selection order is
        // not the point here.
        var entries = JsonSerializer.SerializeToElement(zip[0], JsonSerializerOptions.Web).EnumerateArray()
            .Select(e => e.GetProperty("fileName").GetString()).OrderBy(n => n);
        Assert.Equal(["cover.png", "photo-02.png"], entries);
    }
}
