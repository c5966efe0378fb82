/*
 * Wraps a MudBlazor table so calling code can describe columns in code and push data in, instead
 * of writing markup. Callers fill Columns through the ColumnsClass helpers, each of which sets one
 * delegate on a Column. BuildRenderTree then draws a loading overlay and a MudTable, and BuildRow
 * picks each cell's layout from whichever delegate is set. Menu, button and row-click events are
 * raised through the EventCallback parameters. An optional row-checker column keeps a per-row
 * checked flag in a dictionary keyed by the string that OnGetId returns, which CheckAll, SetItems
 * and the checkbox cells all share.
 */
using AllShared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace ValriTra.Components;

public class ProMudTable<T> : ComponentBase
{
    /// <summary>
    /// Payload handed to OnRowChecked when a checkbox cell changes: the row's data and the nullable
    /// state reported by the checkbox.
    /// </summary>
    public class OnRowCheckedArgs
    {
        public T Data;
        public bool? CheckedState;
    }

    /// <summary>
    /// Maps a row to the key used in the checked-rows dictionary; returning null leaves that row
    /// without a checkbox and excluded from CheckAll.
    /// </summary>
    public delegate string OnGetIdDelagate(T vData);

    public delegate void OnRowCheckedDelagate(OnRowCheckedArgs vArgs);

    /// <summary>
    /// Stays null until AddRowChecker runs, so a non-null value also means the table has a
    /// row-checker column; maps row id to checked flag.
    /// </summary>
    private Dictionary<string, bool> mCheckedRows = null;
    private ColumnsClass mColumns = null;

    /// <summary>
    /// Random id assigned in OnInitialized, giving each table instance its own identifier.
    /// </summary>
    public string ComponentID;

    [Parameter]
    public IEnumerable<T> Items { get; set; }

    [Parameter]
    public bool MultiSelection { get; set; }

    [Parameter]
    public EventCallback<TableRowClickEventArgs<T>> OnRowClicked { get; set; }

    [Parameter]
    public EventCallback<MenuItemArgs> OnMenuItemClicked { get; set; }

    [Parameter]
    public EventCallback<ButtonClickArgs> OnButtonClicked { get; set; }

    [Parameter]
    public EventCallback SelectedItemChanged { get; set; }

    [Parameter]
    public HashSet<T> SelectedItems { get; set; }

    [Parameter]
    public EventCallback<HashSet<T>> SelectedItemsChanged { get; set; }

    [Parameter]
    public bool IsLoading { get; set; }

    /// <summary>
    /// Exposes the live dictionary, not a copy, so callers see checkbox changes as they happen;
    /// null when no row checker exists.
    /// </summary>
    public Dictionary<string, bool> CheckedRows
    {
        get { return mCheckedRows; }
    }

    public OnGetIdDelagate OnGetId { get; set; }

    public OnRowCheckedDelagate OnRowChecked { get; set; }

    /// <summary>
    /// Created lazily on first access, so columns may be added before the component renders.
    /// </summary>
    public ColumnsClass Columns
    {
        get
        {
            if (mColumns == null)
                mColumns = new ColumnsClass(this);

            return mColumns;
        }
    }

    /// <summary>
    /// Sets every current row's flag to vValue, inserting entries for rows not yet rendered. It
    /// relies on AddRowChecker having created the dictionary and on OnGetId being set, and it does
    /// not itself request a re-render.
    /// </summary>
    public void CheckAll(bool vValue)
    {
        foreach (T pRowData in Items)
        {
            var pID = OnGetId(pRowData);
            if (pID != null)
            {
                mCheckedRows.TryAdd(pID, vValue);
                mCheckedRows[pID] = vValue;
            }
        }
    }

    protected override void OnInitialized()
    {
        // Ten characters drawn from 26 capital letters and 10 digits.
        ComponentID = StringUtilities.GetRandomString(10, "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890");
        base.OnInitialized();
    }
    
    /// <summary>
    /// Lets code holding a reference toggle the overlay and table spinner without the parent
    /// re-rendering.
    /// </summary>
    public void SetIsLoading(bool vValue)
    {
        IsLoading = vValue;
        StateHasChanged();
    }

    public IEnumerable<T> GetItems()
    {
        return Items;
    }

    /// <summary>
    /// Replacing the data discards all checked flags when a row checker exists, so every row
    /// renders unchecked again (each cell re-inserts false for its id). Loading is cleared because
    /// new data means the load finished.
    /// </summary>
    public void SetItems(IEnumerable<T> vValue)
    {
        if (mCheckedRows != null)
            mCheckedRows = new Dictionary<string, bool>();

        Items = vValue;
        IsLoading = false;
        StateHasChanged();
    }

    private void OnMudMenuItemClicked(T vRowData, Column vColumn, DropDownItem vDropDownItem)
    {
        OnMenuItemClicked.InvokeAsync(new MenuItemArgs() { RowData = vRowData, Column = vColumn, DropDownItem = vDropDownItem });
    }

    private void OnMudButtonClicked(T vRowData, Column vColumn)
    {
        OnButtonClicked.InvokeAsync(new ButtonClickArgs() { RowData = vRowData, Column = vColumn });
    }

    private async Task OnSelectedItemChanged()
    {
        await SelectedItemChanged.InvokeAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across renders; the
    /// wrapper div is relatively positioned so the absolutely positioned overlay covers only this
    /// table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder vBuilder)
    {
        vBuilder.OpenElement(0, "div");
        vBuilder.AddAttribute(1, "style", "position: relative;");

        // Loading overlay.
        vBuilder.OpenComponent<MudOverlay>(2);
        vBuilder.AddAttribute(3, "Visible", IsLoading);
        vBuilder.AddAttribute(4, "DarkBackground", true);
        vBuilder.AddAttribute(5, "Absolute", true);
        vBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(pOverlay =>
        {
            pOverlay.OpenComponent<MudProgressCircular>(7);
            pOverlay.AddAttribute(8, "Color", Color.Secondary);
            pOverlay.AddAttribute(9, "Indeterminate", true);
            pOverlay.CloseComponent();
        }));
        vBuilder.CloseComponent();

        // Table.
        vBuilder.OpenComponent<MudTable<T>>(11);
        vBuilder.AddAttribute(12, "Items", Items);
        // Re-wraps the caller's callback with this component as receiver, forwarding the clicked
        // row's arguments unchanged.
        vBuilder.AddAttribute(13, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<T>>(this, OnRowClicked));
        vBuilder.AddAttribute(14, "Hover", true);
        vBuilder.AddAttribute(15, "Breakpoint", Breakpoint.Sm);
        vBuilder.AddAttribute(16, "Loading", IsLoading);
        vBuilder.AddAttribute(17, "LoadingProgressColor", Color.Info);
        vBuilder.AddAttribute(18, "MultiSelection", MultiSelection);
        // MudTable reports the newly selected item, but it is dropped here; subscribers only learn
        // that the selection changed and must read it elsewhere.
        vBuilder.AddAttribute(19, "SelectedItemChanged", EventCallback.Factory.Create<T>(this, OnSelectedItemChanged));
        vBuilder.AddAttribute(20, "SortLabel", "Sort By");
        vBuilder.AddAttribute(21, "Dense", true);
        vBuilder.AddAttribute(22, "HeaderContent", (RenderFragment)(pHeader =>
        {
            // One sortable header per column, built in Columns order, so header order matches cell
            // order in BuildRow.
            foreach (var pColumn in Columns)
            {
                pHeader.OpenComponent<MudTh>(23);
                pHeader.AddAttribute(24, "ChildContent", (RenderFragment)(pTh =>
                {
                    pTh.OpenComponent<MudTableSortLabel<T>>(25);
                    pTh.AddAttribute(26, "InitialDirection", pColumn.InitialDirection);
                    // Sorting compares the Display text; icon, button, drop-down and component
                    // columns normally have no Display, so their sort key is null.
                    pTh.AddAttribute(27, "SortBy", new Func<T, object>(x => pColumn.Display?.Invoke(x)));
                    pTh.AddAttribute(28, "ChildContent", (RenderFragment)(pLabel => pLabel.AddContent(29, pColumn.Title)));
                    pTh.CloseComponent();
                }));
                pHeader.CloseComponent();
            }
        }));
        // MudTable calls this template once per item, and BuildRow emits one MudTd per column for
        // it.
        vBuilder.AddAttribute(30, "RowTemplate", (RenderFragment<T>)(vRowData => pRow => BuildRow(pRow, vRowData)));
        // Selection is passed straight through, so the parent can bind SelectedItems two-way with
        // SelectedItemsChanged.
        vBuilder.AddAttribute(80, "SelectedItems", SelectedItems);
        vBuilder.AddAttribute(81, "SelectedItemsChanged", SelectedItemsChanged);
        vBuilder.CloseComponent();

        vBuilder.CloseElement();
    }

    /// <summary>
    /// Cell kind is chosen by the first delegate that is set, in this order: ComponentType,
    /// DropDownItems, Button, then IconDisplay or Display. A column with both ComponentType and
    /// Display set therefore renders only the component.
    /// </summary>
    private void BuildRow(RenderTreeBuilder vBuilder, T vRowData)
    {
        foreach (var pColumn in Columns)
        {
            if (pColumn.ComponentType != null)
            {
                // Component Type Cell.
                vBuilder.OpenComponent<MudTd>(31);
                vBuilder.AddAttribute(32, "DataLabel", pColumn.Title);
                vBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(pCell =>
                {
                    // The delegate runs inside the fragment, so it is re-evaluated on every cell
                    // render; a null result leaves the cell empty, which is how the row checker
                    // hides rows without an id.
                    var pArgs = pColumn.ComponentType(vRowData);
                    if (pArgs != null)
                    {
                        pCell.OpenComponent<DynamicComponent>(34);
                        pCell.AddAttribute(35, "Type", pArgs.Type);
                        pCell.AddAttribute(36, "Parameters", pArgs.Values);
                        pCell.CloseComponent();
                    }
                }));
                vBuilder.CloseComponent();
            }
            else if (pColumn.DropDownItems != null)
            {
                // Drop Down Cell.
                vBuilder.OpenComponent<MudTd>(37);
                vBuilder.AddAttribute(38, "DataLabel", pColumn.Title);
                vBuilder.AddAttribute(39, "ChildContent", (RenderFragment)(pCell =>
                {
                    pCell.OpenComponent<MudMenu>(40);
                    pCell.AddAttribute(41, "Label", pColumn.Title);
                    pCell.AddAttribute(42, "Icon", pColumn.Icon);
                    pCell.AddAttribute(43, "Dense", true);
                    pCell.AddAttribute(44, "AnchorOrigin", Origin.BottomLeft);
                    // The activator is a button showing the column's icon and title, so every
                    // row's menu looks the same and only the clicked row differs.
                    pCell.AddAttribute(45, "ActivatorContent", (RenderFragment)(pActivator =>
                    {
                        pActivator.OpenComponent<MudButton>(46);
                        pActivator.AddAttribute(47, "StartIcon", pColumn.Icon);
                        pActivator.AddAttribute(48, "ChildContent", (RenderFragment)(pCaption => pCaption.AddContent(49, pColumn.Title)));
                        pActivator.CloseComponent();
                    }));
                    pCell.AddAttribute(50, "ChildContent", (RenderFragment)(pMenu =>
                    {
                        foreach (var pDropDownItem in pColumn.DropDownItems)
                        {
                            pMenu.OpenComponent<MudMenuItem>(51);
                            pMenu.AddAttribute(52, "Tag", pDropDownItem);
                            // Touch and click both raise the same menu event, passing the row, the
                            // column and the chosen item.
                            pMenu.AddAttribute(53, "OnTouch", EventCallback.Factory.Create<TouchEventArgs>(this, () => OnMudMenuItemClicked(vRowData, pColumn, pDropDownItem)));
                            pMenu.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMudMenuItemClicked(vRowData, pColumn, pDropDownItem)));
                            pMenu.AddAttribute(55, "ChildContent", (RenderFragment)(pText => pText.AddContent(56, pDropDownItem.Text)));
                            pMenu.CloseComponent();
                        }
                    }));
                    pCell.CloseComponent();
                }));
                vBuilder.CloseComponent();
            }
            else if (pColumn.Button != null)
            {
                // Action Button Cell.
                var pComponentButton = pColumn.Button(vRowData);

                vBuilder.OpenComponent<MudTd>(57);
                vBuilder.AddAttribute(58, "DataLabel", pColumn.Title);
                vBuilder.AddAttribute(59, "ChildContent", (RenderFragment)(pCell =>
                {
                    pCell.OpenComponent<MudButton>(60);
                    pCell.AddAttribute(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMudButtonClicked(vRowData, pColumn)));
                    pCell.AddAttribute(62, "Color", Color.Primary);
                    pCell.AddAttribute(63, "ChildContent", (RenderFragment)(pCaption => pCaption.AddContent(64, pComponentButton.Caption)));
                    pCell.CloseComponent();
                }));
                vBuilder.CloseComponent();
            }
            else
            {
                // Text or Icon Cell.
                vBuilder.OpenComponent<MudTd>(65);
                vBuilder.AddAttribute(66, "DataLabel", pColumn.Title);
                vBuilder.AddAttribute(67, "Style", pColumn.Style);
                vBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(pCell =>
                {
                    // IconDisplay takes precedence over Display; the delegate fills a fresh
                    // CellIcon, whose Size defaults to Medium, and its Text is shown beside the
                    // icon.
                    if (pColumn.IconDisplay != null)
                    {
                        var pCellIcon = new CellIcon();
                        pColumn.IconDisplay(vRowData, pCellIcon);

                        pCell.OpenElement(69, "div");
                        pCell.AddAttribute(70, "class", "d-flex align-center gap-1");
                        pCell.OpenComponent<MudIcon>(71);
                        pCell.AddAttribute(72, "Size", pCellIcon.Size);
                        pCell.AddAttribute(73, "Icon", pCellIcon.Icon);
                        pCell.AddAttribute(74, "Color", pCellIcon.Color);
                        pCell.AddAttribute(75, "Title", pCellIcon.Title);
                        pCell.CloseComponent();
                        pCell.OpenElement(77, "div");
                        pCell.AddContent(78, pCellIcon.Text);
                        pCell.CloseElement();
                        pCell.CloseElement();
                        return;
                    }

                    pCell.AddContent(79, pColumn.Display(vRowData));
                }));
                vBuilder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// A plain list of Column, so callers may also reorder or remove columns; the table reference
    /// lets AddRowChecker reach the checked-rows state.
    /// </summary>
    public class ColumnsClass : List<Column>
    {
        private ProMudTable<T> mTable;

        public ColumnsClass(ProMudTable<T> vTable)
        {
            mTable = vTable;
        }

        // Text Display Column.
        public Column Add(string vTitle, Column.DisplayDelegate vDisplay)
        {
            var pColumn = new Column();
            pColumn.Title = vTitle;
            pColumn.Display = vDisplay;

            Add(pColumn);

            return pColumn;
        }

        public Column AddIcon(string vTitle, Column.IconDelegate vIconDisplay)
        {
            var pColumn = new Column();
            pColumn.Title = vTitle;
            pColumn.IconDisplay = vIconDisplay;

            Add(pColumn);

            return pColumn;
        }
        
        
        // Component Type Column.
        public Column Add(string vTitle, Column.ComponentTypeDelegate vComponentType)
        {
            var pColumn = new Column();
            pColumn.Title = vTitle;
            pColumn.ComponentType = vComponentType;

            Add(pColumn);

            return pColumn;
        }
        
        // Drop Down Column
        public Column AddDropDown(string vTitle, DropDownItems vItems)
        {
            var pColumn = new Column();
            pColumn.Title = vTitle;
            // A null list is replaced with an empty one because a non-null DropDownItems is what
            // marks this as a drop-down column in BuildRow.
            if (vItems == null)
                vItems = new DropDownItems();

            pColumn.DropDownItems = vItems;

            Add(pColumn);
            return pColumn;
        }

        // Action Button Column.
        public Column AddButton(string vTitle, Column.ButtonDelegate vButton)
        {
            var pColumn = new Column();
            pColumn.Title = vTitle;
            pColumn.Button = vButton;

            Add(pColumn);

            return pColumn;
        }

        // Row Checkbox Column.
        public Column AddRowChecker()
        {
            if (mTable.mCheckedRows != null)
                throw new ApplicationException("A row checker column already exist.");

            mTable.mCheckedRows = new Dictionary<string, bool>();

            return Add("", x =>
            {
                var pValue = new Column.ComponentTypeArgs(x);
                pValue.Type = typeof(CheckboxCell);

                // OnGetId must be assigned before rows render; a null id yields a null result, so
                // the cell stays empty and the row has no flag.
                var pID = mTable.OnGetId(x);
                if (pID == null)
                    return null;

                // Rows get a false entry the first time they render, while an existing entry, such
                // as one set by CheckAll, is kept.
                mTable.mCheckedRows.TryAdd(pID, false);

                pValue.Values.Add("CheckedState", mTable.mCheckedRows[pID]);
                var pCheckedStateChanged = EventCallback.Factory.Create<bool?>(this, (vCheckedState) =>
                {
                    // Stores the new state in the shared dictionary before notifying OnRowChecked,
                    // so a handler reading CheckedRows already sees the change.
                    mTable.mCheckedRows[pID] = vCheckedState.Value;

                    var pArgs = new OnRowCheckedArgs();
                    pArgs.Data = x;
                    pArgs.CheckedState = vCheckedState;

                    mTable.OnRowChecked?.Invoke(pArgs);
                });

                pValue.Values.Add("CheckedStateChanged", pCheckedStateChanged);

                return pValue;
            });
        }
    }

    /// <summary>
    /// Output parameter filled by an IconDelegate; fields left unset reach MudIcon as null or
    /// default.
    /// </summary>
    public class CellIcon
    {
        public Size Size = Size.Medium;
        public string Icon;
        public Color Color;
        public string Title;
        public string Text;
    }

    /// <summary>
    /// Only one of the cell delegates is meant to be set per column; the ColumnsClass helpers each
    /// set exactly one.
    /// </summary>
    public class Column
    {
        public string Title { get; set; }

        public DropDownItems DropDownItems { get; set; }

        public string Icon { get; set; }

        /// <summary>
        /// Applied only to text and icon cells.
        /// </summary>
        public string Style { get; set; }

        public delegate string DisplayDelegate(T vData);

        public DisplayDelegate Display { get; set; }

        public delegate void IconDelegate(T vData, CellIcon oCellIcon);

        public IconDelegate IconDisplay { get; set; }

        public delegate RenderFragment ComponentDelegate(T vData);

        public ComponentDelegate Component { get; set; }

        public class ComponentTypeArgs
        {
            public Type Type;
            public Dictionary<string, object> Values = new();
            public ComponentTypeArgs(T vData)
            {
            }
        }

        public delegate ComponentTypeArgs ComponentTypeDelegate(T vData);

        public ComponentTypeDelegate ComponentType { get; set; }

        public class ButtonArgs
        {
            public string Caption;
        }

        public delegate ButtonArgs ButtonDelegate(T vData);

        public ButtonDelegate Button { get; set; }

        /// <summary>
        /// Passed to the header's sort label as its starting direction.
        /// </summary>
        public SortDirection InitialDirection { get; set; }
    }

    public class DropDownItems : List<DropDownItem>
    {
        public void Add(string vKey, string vText)
        {
            Add(new DropDownItem() { Key = vKey, Text = vText });
        }
    }

    /// <summary>
    /// Being a record, two items with the same Text and Key compare equal.
    /// </summary>
    public record DropDownItem
    {
        public string Text { get; set; }

        public string Key { get; set; }
    }

    /// <summary>
    /// Sent through OnMenuItemClicked so one handler can tell which row, column and item were
    /// chosen.
    /// </summary>
    public class MenuItemArgs
    {
        public T RowData { get; set; }

        public Column Column { get; set; }

        public DropDownItem DropDownItem { get; set; }
    }

    /// <summary>
    /// Sent through OnButtonClicked; the handler distinguishes buttons by Column, since the caption
    /// is not included.
    /// </summary>
    public class ButtonClickArgs
    {
        public T RowData { get; set; }

        public Column Column { get; set; }
    }

}
