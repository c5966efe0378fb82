/*
 * Starts the example web app with interactive server-rendered Razor components and MudBlazor's
 * services, then serves App.
 */
using MudBlazor.Services;
using ValriTra.Example;

var pBuilder = WebApplication.CreateBuilder(args);
pBuilder.Services.AddRazorComponents().AddInteractiveServerComponents();
pBuilder.Services.AddMudServices();

var pApp = pBuilder.Build();
pApp.UseAntiforgery();
pApp.MapStaticAssets();
pApp.MapRazorComponents<App>().AddInteractiveServerRenderMode();
pApp.Run();
