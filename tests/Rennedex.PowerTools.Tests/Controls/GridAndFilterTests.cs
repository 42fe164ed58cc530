/*
 * Tests the generic grid and its filter under bUnit against a generated Staff list. People builds
 * the data, Grid renders a grid with Id, Name, Level, Active and Joined columns plus any extra
 * parameters, Column reads one cell position from each body row, and ClickHeader clicks the header
 * whose text starts with a title. Tests drive sorting, paging, selection, inline editing, tiles
 * and filters through clicks, changes and direct HandleCore* calls, then trace where items land
 * after sorts and filters.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Entities;

namespace Rennedex.PowerTools.Tests.Controls;

public class GridAndFilterTests : BunitContext
{
    public GridAndFilterTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
        JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexGrid.js");
    }

    public class Staff
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Level { get; set; }
        public bool Active { get; set; }
        public DateTime Joined { get; set; }
        public double Score { get; set; }
    }

    /// <summary>
    /// Names are "P" plus (i × 7) mod count in two digits; 7 shares no factor with 32, 30 or 12, so
    /// each list holds every name from P00 up exactly once, e.g. id 1 of 30 is P07. Level is 1 + i
    /// mod 5, Active is true for even ids, and Joined is a fixed day plus i days.
    /// </summary>
    private static List<Staff> People(int count) =>
        Enumerable.Range(1, count).Select(i => new Staff { Id = i, Name = $"P{(i * 7) % count:D2}", Level = 1 + i % 5, Active = i % 2 == 0, Joined = new DateTime(2020, 1, 1).AddDays(i) }).ToList();

    private IRenderedComponent<RennedexGrid<Staff>> Grid(List<Staff> items, Action<ComponentParameterCollectionBuilder<RennedexGrid<Staff>>>? more = null) =>
        Render<RennedexGrid<Staff>>(p =>
        {
            p.Add(g => g.Items, items);
            foreach (var (title, property) in new (string, Expression<Func<Staff, object>>)[] { ("Id", s => s.Id), ("Name", s => s.Name), ("Level", s => s.Level), ("Active", s => s.Active), ("Joined", s => s.Joined) })
                p.AddChildContent<RennedexGridColumn<Staff>>(c => c.Add(x => x.Title, title).Add(x => x.Property, property));
            more?.Invoke(p);
        });

    /// <summary>
    /// The index is a cell position in the row, in column order.
    /// </summary>
    private static List<string> Column(IRenderedComponent<RennedexGrid<Staff>> cut, int index) =>
        cut.FindAll(".rennedex-grid-body tr").Select(r => r.Children[index].TextContent.Trim()).ToList();

    private static void ClickHeader(IRenderedComponent<RennedexGrid<Staff>> cut, string title) =>
        cut.FindAll("th").First(th => th.TextContent.StartsWith(title)).Click();

    [Fact]
    public void Grid_SortsThroughAscDescNone_Pages_ChangesPageSize_AndShowsTheEmptyTemplate()
    {
        var cut = Grid(People(32), p => p.Add(g => g.PageSize, 10));
        Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString()), Column(cut, 0));

        ClickHeader(cut, "Name");
        Assert.Equal(new[] { "P00", "P01", "P02" }, Column(cut, 1).Take(3));
        ClickHeader(cut, "Name");
        Assert.Equal(new[] { "P31", "P30", "P29" }, Column(cut, 1).Take(3));
        ClickHeader(cut, "Name");
        // The third click on a header removes the sort, so source order returns with id 1 first.
        Assert.Equal("1", Column(cut, 0)[0]);

        cut.FindAll(".rennedex-grid-paging-btn").First(b => b.TextContent.Trim() == "4").Click();
        // 32 rows at 10 per page make four pages; the last holds ids 31 and 32.
        Assert.Equal(new[] { "31", "32" }, Column(cut, 0));
        cut.Find(".rennedex-grid-paging-size select").Change("25");
        Assert.Equal(25, Column(cut, 0).Count);
        Assert.Contains("Showing 1–25 of 32", cut.Markup);
        // The host renders again with its own size: the picked size stays until the host passes another.
        cut.Render(p => p.Add(g => g.PageSize, 10));
        // Passing 10 again is no change from the host's last value, so the size picked in the
        // pager, 25, stays; the new value 5 replaces it.
        Assert.Equal(25, Column(cut, 0).Count);
        cut.Render(p => p.Add(g => g.PageSize, 5));
        Assert.Equal(5, Column(cut, 0).Count);

        var empty = Grid([], p => p.Add(g => g.EmptyTemplate, b => b.AddMarkupContent(0, "<p id=\"none\">Nothing</p>")));
        Assert.Equal("Nothing", empty.Find("#none").TextContent);
    }

    [Fact]
    public void Grid_SelectsOneRow_OrSeveralWithSelectAllOverThePage()
    {
        var people = People(30);
        Staff? one = null;
        var single = Grid(people, p => p.Add(g => g.SelectionMode, RennedexGridSelectionMode.Single).Add(g => g.SelectedItemChanged, s => one = s));
        single.FindAll(".rennedex-grid-body tr")[2].Click();
        // Row 2 of the first page hands back people[2] itself, the same reference.
        Assert.Same(people[2], one);

        List<Staff> many = [];
        var multi = Grid(people, p => p.Add(g => g.SelectionMode, RennedexGridSelectionMode.Multi).Add(g => g.SelectedItemsChanged, s => many = s));
        multi.Find("thead input[type=checkbox]").Change(true);
        // The header checkbox selects only the rows on the current page: the first 10 of 30.
        Assert.Equal(people.Take(10), many);
        multi.Render(p => p.Add(g => g.SelectedItems, many));
        multi.FindAll(".rennedex-grid-body tr")[0].QuerySelector("input[type=checkbox]")!.Change(false);
        // Passing the selection back as SelectedItems plays the host's binding, so unchecking row
        // 0 leaves ids 2 to 10.
        Assert.Equal(people.Skip(1).Take(9), many);
    }

    [Fact]
    public void InlineEdit_SavesExactlyTheEditedRowsAfterASort_CancelRestores_AndUndoRedoWorkPerRow()
    {
        var people = People(30);
        RennedexGridSaveEventArgs<Staff>? saved = null;
        var cut = Grid(people, p => p.Add(g => g.IsEditable, true).Add(g => g.OnSave, e => saved = e));
        // The first toolbar button turns on edit mode, where each cell becomes an input in column
        // order: input 1 is Name, input 2 is Level.
        cut.Find(".rennedex-grid-toolbar-btn").Click();

        cut.FindAll(".rennedex-grid-body tr")[0].QuerySelectorAll("input")[1].Change("Zed");
        cut.FindAll(".rennedex-grid-body tr")[1].QuerySelectorAll("input")[2].Change("5");
        // Undo and redo on the first row.
        var firstRow = cut.FindAll(".rennedex-grid-body tr")[0];
        // The first row action button undoes that row's edit; edits write through to the item, so
        // people[0].Name goes back to "P07", and the last button redoes it.
        firstRow.QuerySelectorAll(".rennedex-grid-row-action-btn")[0].Click();
        Assert.Equal("P07", people[0].Name);
        cut.FindAll(".rennedex-grid-body tr")[0].QuerySelectorAll(".rennedex-grid-row-action-btn").Last().Click();
        Assert.Equal("Zed", people[0].Name);

        // A sort in edit mode moves the rows; the edits stay with their rows.
        ClickHeader(cut, "Name");
        cut.Find(".rennedex-grid-toolbar-btn-save").Click();
        // After the sort the two edited rows sit elsewhere, yet the save reports exactly id 1 with
        // Name and id 2 with Level, and the Original for id 1 still holds P07.
        Assert.Equal(new[] { (1, "Name"), (2, "Level") },
            saved!.Changes.Select(c => (c.Item.Id, string.Join(",", c.ChangedProperties))).OrderBy(c => c.Item1));
        Assert.Equal("P07", saved.Changes.Single(c => c.Item.Id == 1).Original.Name);

        cut.Find(".rennedex-grid-toolbar-btn").Click();
        cut.FindAll(".rennedex-grid-body tr")[3].QuerySelectorAll("input")[1].Change("Temp");
        // The first input is the Id cell, so its value names the edited item wherever the sort
        // moves its row.
        var editedId = int.Parse(cut.FindAll(".rennedex-grid-body tr")[3].QuerySelector("input")!.GetAttribute("value")!);
        ClickHeader(cut, "Name");
        cut.Find(".rennedex-grid-toolbar-btn-cancel").Click();
        Assert.DoesNotContain(people, s => s.Name == "Temp");
        Assert.NotEqual("Temp", people.Single(s => s.Id == editedId).Name);
    }

    [Fact]
    public void Queryable_SortsByANestedMember_AndANumberEditIsReadAsInvariantTextUnderACommaCulture()
    {
        var people = People(12);
        var cut = Render<RennedexGrid<Staff>>(p => p
            .Add(g => g.Queryable, people.AsQueryable()).Add(g => g.IsEditable, true)
            .AddChildContent<RennedexGridColumn<Staff>>(c => c.Add(x => x.Title, "Day").Add(x => x.Property, s => s.Joined.Day).Add(x => x.Editable, false))
            .AddChildContent<RennedexGridColumn<Staff>>(c => c.Add(x => x.Title, "Score").Add(x => x.Property, s => s.Score)));
        ClickHeader(cut, "Day");
        ClickHeader(cut, "Day");
        // Joined.Day runs 2 to 13 for ids 1 to 12; two clicks sort it descending, so id 12 with 13
        // comes first.
        Assert.Equal("13", Column(cut, 0)[0]);

        // The number input posts and shows "2.5" whatever the page's culture.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            cut.Find(".rennedex-grid-toolbar-btn").Click();
            cut.Find(".rennedex-grid-body tr input[type=number]").Change("2.5");
            Assert.Equal("2.5", cut.Find(".rennedex-grid-body tr input[type=number]").GetAttribute("value"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // The first row after that sort is id 12, people[11], which now holds the parsed 2.5.
        Assert.Equal(2.5, people[11].Score);
    }

    [Fact]
    public void Tiles_ShowOneCardPerRow_SizedByTheTileSize()
    {
        RennedexGridTileSize? picked = null;
        var cut = Grid(People(12), p => p.Add(g => g.RenderMode, RennedexGridRenderMode.Tiles).Add(g => g.TileSizeChanged, s => picked = s));
        // Only a page of 10 tiles is shown for 12 items, starting at a 140px minimum width.
        Assert.Equal(10, cut.FindAll(".rennedex-grid-tile").Count);
        Assert.Contains("--isa-grid-tile-min:140px", cut.Find(".rennedex-grid-tiles").GetAttribute("style"));
        cut.FindAll(".rennedex-grid-tile-size-group button").Last().Click();
        Assert.Equal(RennedexGridTileSize.Big, picked);
        // The last size button picks Big, reported through TileSizeChanged, and the minimum tile
        // width grows to 220px.
        Assert.Contains("--isa-grid-tile-min:220px", cut.Find(".rennedex-grid-tiles").GetAttribute("style"));
    }

    [Fact]
    public async Task Filter_AppliesChipsAndRows_RemovesOnce_RefusesEmptyOrOutOfRangeValues_AndClears()
    {
        var filters = new List<RennedexFilterColumn>
        {
            new() { Id = "Name", HeaderName = "Name", DataType = RennedexFilterDataType.String },
            new() { Id = "Level", HeaderName = "Level", DataType = RennedexFilterDataType.Integer, MinValue = 1m, MaxValue = 5m },
            new() { Id = "Active", HeaderName = "Active", DataType = RennedexFilterDataType.Boolean },
            new() { Id = "Joined", HeaderName = "Joined", DataType = RennedexFilterDataType.DateRange }
        };
        var applied = 0;
        var cut = Grid(People(30), p => p.Add(g => g.FilterColumns, filters).Add(g => g.OnFilterApplied, _ => applied++));
        void Apply()
        {
            cut.Find(".rennedex-filter-btn").Click();
            cut.FindAll(".rennedex-filter-actions button").First(b => b.TextContent.Contains("Apply")).Click();
        }

        (filters[1].NumericValue, filters[1].IsActive) = (3, true);
        (filters[2].BooleanValue, filters[2].IsActive) = (true, true);
        Apply();
        Assert.Equal(new[] { "Level: 3", "Active: ✓" }, cut.FindAll("rennedex-chip").Select(c => c.GetAttribute("text")));
        Assert.All(cut.FindAll(".rennedex-grid-body tr"), r => Assert.Equal(("3", "True"), (r.Children[2].TextContent, r.Children[3].TextContent)));
        // Level 3 means i mod 5 = 2: ids 2, 7, 12, 17, 22, 27; Active keeps the even ones, 2, 12
        // and 22, so three rows.
        Assert.Equal(3, Column(cut, 0).Count);

        // The box emptied in the dialogue takes the level out.
        cut.Find(".rennedex-filter-btn").Click();
        var levelInput = cut.FindComponents<RennedexNumericInput>().First();
        // A null from the numeric input clears NumericValue on the filter column object itself,
        // and Apply then drops the Level chip.
        await cut.InvokeAsync(() => levelInput.Instance.HandleCoreChange(JsonDocument.Parse("""{"value":null}""").RootElement));
        Assert.Null(filters[1].NumericValue);
        applied = 0;
        cut.FindAll(".rennedex-filter-actions button").First(b => b.TextContent.Contains("Apply")).Click();
        Assert.Equal(new[] { "Active: ✓" }, cut.FindAll("rennedex-chip").Select(c => c.GetAttribute("text")));

        // Out of range and blank values are no filters.
        (filters[1].NumericValue, filters[1].IsActive) = (9, true);
        (filters[0].StringValue, filters[0].IsActive) = ("  ", true);
        Apply();
        Assert.Equal(new[] { "Active: ✓" }, cut.FindAll("rennedex-chip").Select(c => c.GetAttribute("text")));
        // Level 9 lies above MaxValue 5 and the name is blank, so neither adds a chip; only Active
        // applies, 15 of 30 rows, 10 on the first page.
        Assert.Equal(10, Column(cut, 0).Count);

        // A range picked in the dialogue keeps both ends through the filter's re-render.
        cut.Find(".rennedex-filter-btn").Click();
        var range = cut.FindComponent<RennedexDateRangeSelector>();
        await cut.InvokeAsync(() => range.Instance.HandleCoreChange(JsonDocument.Parse("""{"value":{"start":"2020-01-03","end":""}}""").RootElement));
        await cut.InvokeAsync(() => range.Instance.HandleCoreChange(JsonDocument.Parse("""{"value":{"start":"2020-01-03","end":"2020-01-08"}}""").RootElement));
        cut.FindAll(".rennedex-filter-actions button").First(b => b.TextContent.Contains("Apply")).Click();
        // The range covers ids 2 to 7; with Active still on, the even ids 2, 4 and 6 remain, and
        // the out-of-range Level and blank Name still have no effect.
        Assert.Equal(new[] { "2", "4", "6" }, Column(cut, 0));
        (filters[3].DateRangeValue, filters[3].IsActive) = (null, false);
        Apply();

        applied = 0;
        var chip = cut.FindComponents<RennedexChip>().Single();
        // Closing the last chip applies the filters again at once: one OnFilterApplied call, no
        // chips, and all 30 rows back.
        await cut.InvokeAsync(() => chip.Instance.HandleCoreClose(JsonDocument.Parse("{}").RootElement));
        Assert.Equal(1, applied);
        Assert.Empty(cut.FindAll("rennedex-chip"));
        Assert.Contains("Showing 1–10 of 30", cut.Markup);
    }
}
