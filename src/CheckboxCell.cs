using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace ValriTra.Components;

/// <summary>
/// The cell of the row checker column. ProMudTable hands in the row's ticked state and the callback
/// that records a new one.
/// </summary>
public class CheckboxCell : ComponentBase
{
    [Parameter]
    public bool? CheckedState { get; set; }

    [Parameter]
    public EventCallback<bool?> CheckedStateChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder vBuilder)
    {
        vBuilder.OpenComponent<MudCheckBox<bool?>>(0);
        vBuilder.AddAttribute(1, "Value", CheckedState);
        vBuilder.AddAttribute(2, "ValueChanged", CheckedStateChanged);
        vBuilder.CloseComponent();
    }
}
