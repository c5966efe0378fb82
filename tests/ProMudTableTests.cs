/*
 * bUnit tests of ProMudTable over three Row records. Each test calls RenderTable, which renders a
 * MudPopoverProvider and then the table with mItems. The test's setup action adds columns or
 * handlers on the live instance, and RenderTable then re-renders so they show. The tests then
 * click or change elements and check the rendered markup, the raised callbacks and the table's
 * public state. mContext, mItems and mPopovers are fields that one test's calls share. xUnit
 * builds a new instance for each test, so tests share none of them.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;
using Table = ValriTra.Components.ProMudTable<ValriTra.Components.Tests.Row>;

namespace ValriTra.Components.Tests;

/// <summary>
/// Id may be null; the second row of mItems relies on that to cover rows without an id.
/// </summary>
public record Row(string Id, string Name);

/// <summary>
/// Renders ProMudTable as an app does: MudBlazor's services, a popover provider beside the table
/// for the menus, and columns added on the instance before a re-render.
/// </summary>
public class ProMudTableTests : IAsyncLifetime
{
    private readonly BunitContext mContext = new();
    /// <summary>
    /// Names b, a, c are out of order so that sorting visibly moves rows, and the second row has a
    /// null Id.
    /// </summary>
    private readonly List<Row> mItems = new() { new("1", "b"), new(null, "a"), new("3", "c") };
    /// <summary>
    /// Dropdown menu items show up in the popover provider, not inside the table, so tests search
    /// for them here.
    /// </summary>
    private IRenderedComponent<MudPopoverProvider> mPopovers;

    public ProMudTableTests()
    {
        mContext.Services.AddMudServices();
        // Loose mode makes MudBlazor's JavaScript calls return defaults instead of failing on
        // calls no test has planned.
        mContext.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    // MudBlazor's services are only IAsyncDisposable.
    public async Task DisposeAsync()
    {
        await mContext.DisposeAsync();
    }

    /// <summary>
    /// The provider is rendered before the table. The explicit Render after vSetup makes columns
    /// added to the instance after the first render appear in the markup.
    /// </summary>
    private IRenderedComponent<Table> RenderTable(Action<Table> vSetup, Action<ComponentParameterCollectionBuilder<Table>> vParameters = null)
    {
        mPopovers = mContext.Render<MudPopoverProvider>();
        var pTable = mContext.Render<Table>(p =>
        {
            p.Add(x => x.Items, mItems);
            vParameters?.Invoke(p);
        });
        vSetup(pTable.Instance);
        pTable.Render();
        return pTable;
    }

    private static string[] FirstCells(IRenderedComponent<Table> vTable)
    {
        // Reads the first cell's text of each body row, in on-screen order, so sort results can be
        // compared.
        return vTable.FindAll("tbody tr").Select(x => x.QuerySelector("td").TextContent).ToArray();
    }

    [Fact]
    public void TextColumns_ShowDisplayTextUnderTitle_AndSortByIt()
    {
        var pTable = RenderTable(t =>
        {
            t.Columns.Add("Name", x => x.Name);
            t.Columns.Add("Id", x => x.Id ?? "-");
            t.Columns.AddIcon("Icon", (x, c) => c.Text = x.Name);
        });

        Assert.Equal(new[] { "Name", "Id", "Icon" }, pTable.FindAll("th").Select(x => x.TextContent));
        // The first row is ("1", "b"): Name gives b, Id gives 1, and the icon column's text is
        // also the name, b.
        Assert.Equal(new[] { "b", "1", "b" }, pTable.Find("tbody tr").QuerySelectorAll("td").Select(x => x.TextContent));

        // A column without Display text leaves the rows in place.
        pTable.FindAll(".mud-table-sort-label")[2].Click();
        Assert.Equal(new[] { "b", "a", "c" }, FirstCells(pTable));

        // The first click on the Name header sorts ascending (a, b, c). The second click at the
        // next step reverses it to c, b, a.
        pTable.FindAll(".mud-table-sort-label")[0].Click();
        Assert.Equal(new[] { "a", "b", "c" }, FirstCells(pTable));
        pTable.FindAll(".mud-table-sort-label")[0].Click();
        Assert.Equal(new[] { "c", "b", "a" }, FirstCells(pTable));
    }

    [Fact]
    public void IconColumn_ShowsIconAndText()
    {
        var pTable = RenderTable(t => t.Columns.AddIcon("State", (x, c) =>
        {
            c.Icon = Icons.Material.Filled.Check;
            c.Title = "title " + x.Name;
            c.Text = "text " + x.Name;
        }));

        // The first body cell belongs to row ("1", "b"), so the expected strings end in b.
        var pCell = pTable.Find("tbody tr td");
        Assert.Equal("title b", pCell.QuerySelector("svg title").TextContent);
        Assert.Equal("text b", pCell.QuerySelector("svg + div").TextContent);
    }

    [Fact]
    public void ComponentColumn_RendersTypeWithValues_OrNothingForNullArgs()
    {
        var pTable = RenderTable(t => t.Columns.Add("Chip", x =>
        {
            if (x.Id == null)
                return null;

            var pArgs = new Table.Column.ComponentTypeArgs(x) { Type = typeof(MudChip<string>) };
            pArgs.Values.Add("Text", x.Name);
            return pArgs;
        }));

        var pCells = pTable.FindAll("tbody td");
        // Each row has a single column, so pCells[2] is row ("3", "c") and pCells[1] is the
        // null-id row.
        Assert.Equal("c", pCells[2].QuerySelector(".mud-chip").TextContent.Trim());
        Assert.Empty(pCells[1].Children);
    }

    [Fact]
    public void DropDownColumn_ChoosingAnEntry_RaisesOnMenuItemClicked()
    {
        Table.MenuItemArgs pClicked = null;
        Table.Column pColumn = null;
        var pTable = RenderTable(t =>
        {
            var pItems = new Table.DropDownItems();
            pItems.Add("e", "Edit");
            pItems.Add("d", "Delete");
            pColumn = t.Columns.AddDropDown("Act", pItems);
        }, p => p.Add(x => x.OnMenuItemClicked, x => pClicked = x));

        // With one dropdown column, the third activator button belongs to the third row,
        // mItems[2].
        pTable.FindAll(".mud-menu-activator button")[2].Click();
        mPopovers.FindAll(".mud-menu-item").Single(x => x.TextContent == "Delete").Click();
        // Waits because the menu click's callback can arrive after Click returns.
        pTable.WaitForAssertion(() => Assert.NotNull(pClicked));

        Assert.Same(mItems[2], pClicked.RowData);
        Assert.Same(pColumn, pClicked.Column);
        Assert.Equal(new Table.DropDownItem { Key = "d", Text = "Delete" }, pClicked.DropDownItem);
    }

    [Fact]
    public void ButtonColumn_ShowsCaption_AndClickRaisesOnButtonClicked()
    {
        Table.ButtonClickArgs pClicked = null;
        Table.Column pColumn = null;
        var pTable = RenderTable(t => pColumn = t.Columns.AddButton("Go", x => new Table.Column.ButtonArgs { Caption = "Open " + x.Name }),
            p => p.Add(x => x.OnButtonClicked, x => pClicked = x));

        var pButton = pTable.FindAll("tbody button")[2];
        Assert.Equal("Open c", pButton.TextContent);
        pButton.Click();

        Assert.Same(mItems[2], pClicked.RowData);
        Assert.Same(pColumn, pClicked.Column);
    }

    [Fact]
    public void RowChecker_TracksTicks_ChecksAll_AndIsAddedOnce()
    {
        Table.OnRowCheckedArgs pChecked = null;
        var pTable = RenderTable(t =>
        {
            // Ids from OnGetId key CheckedRows. The row whose id is null gets no checkbox.
            t.OnGetId = x => x.Id;
            t.OnRowChecked = x => pChecked = x;
            t.Columns.AddRowChecker();
        });
        var pInstance = pTable.Instance;

        var pRows = pTable.FindAll("tbody tr");
        // The row whose id is null has no box.
        Assert.Null(pRows[1].QuerySelector("input"));
        pRows[2].QuerySelector("input").Change(true);

        Assert.Same(mItems[2], pChecked.Data);
        Assert.True(pChecked.CheckedState);
        // Only rows with ids appear in CheckedRows: the untouched row "1" is false and the ticked
        // row "3" is true.
        Assert.Equal(new Dictionary<string, bool> { ["1"] = false, ["3"] = true }, pInstance.CheckedRows);

        pInstance.CheckAll(true);
        Assert.Equal(new Dictionary<string, bool> { ["1"] = true, ["3"] = true }, pInstance.CheckedRows);

        // A second row checker column is rejected with an ApplicationException.
        Assert.Throws<ApplicationException>(() => pInstance.Columns.AddRowChecker());
    }

    [Fact]
    public void RowClick_RaisesOnRowClickedWithItem()
    {
        Row pClicked = null;
        var pTable = RenderTable(t => t.Columns.Add("Name", x => x.Name),
            p => p.Add(x => x.OnRowClicked, x => pClicked = x.Item));

        // Nothing is sorted, so body row 1 is mItems[1].
        pTable.FindAll("tbody tr")[1].Click();

        Assert.Same(mItems[1], pClicked);
    }

    [Fact]
    public void MultiSelection_FillsBoundSelectedItems_AndRowClickRaisesSelectedItemChanged()
    {
        var pSelected = new HashSet<Row>();
        HashSet<Row> pBound = null;
        var pChanges = 0;
        // Bind passes pSelected as SelectedItems and stores whatever the table reports through
        // SelectedItemsChanged in pBound.
        var pTable = RenderTable(t => t.Columns.Add("Name", x => x.Name), p => p
            .Add(x => x.MultiSelection, true)
            .Bind(x => x.SelectedItems, pSelected, x => pBound = x)
            .Add(x => x.SelectedItemChanged, () => pChanges++));

        pTable.FindAll("tbody tr")[0].QuerySelector("input").Change(true);
        // The table fills the same HashSet the page passed in.
        Assert.Equal(new[] { mItems[0] }, pSelected);
        // A page that binds SelectedItems is told of the new selection.
        Assert.Equal(new[] { mItems[0] }, pBound);

        // A plain row click counts as one SelectedItemChanged raise.
        pTable.FindAll("tbody tr")[1].Click();
        Assert.Equal(1, pChanges);
    }

    [Fact]
    public async Task LoadingAndItems_OverlayShows_AndSetItemsReplacesRowsAndTicks()
    {
        var pTable = RenderTable(t =>
        {
            t.OnGetId = x => x.Id;
            t.Columns.Add("Name", x => x.Name);
            t.Columns.AddRowChecker();
        });
        var pInstance = pTable.Instance;
        // Everything is ticked first so the check after SetItems shows that the old ticks are
        // dropped.
        pInstance.CheckAll(true);

        // InvokeAsync runs the call on the renderer's dispatcher, which is needed because the call
        // re-renders outside an event handler.
        await pTable.InvokeAsync(() => pInstance.SetIsLoading(true));
        Assert.NotNull(pTable.Find(".mud-overlay"));

        var pNewItems = new List<Row> { new("9", "z") };
        await pTable.InvokeAsync(() => pInstance.SetItems(pNewItems));

        // SetItems also clears the loading overlay.
        Assert.Empty(pTable.FindAll(".mud-overlay"));
        Assert.Equal(new[] { "z" }, FirstCells(pTable));
        // The new row "9" starts unticked, and rows "1" and "3" are gone from CheckedRows.
        Assert.Equal(new Dictionary<string, bool> { ["9"] = false }, pInstance.CheckedRows);
        // GetItems returns the very list that was passed in, not a copy.
        Assert.Same(pNewItems, pInstance.GetItems());
    }
}
