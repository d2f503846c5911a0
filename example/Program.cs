/*
 * Boots the example WebAssembly app: renders App into the #app element and registers the DOM file
 * injector.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Substantive.Blazor.JSInterop.Example;
using Substantive.Blazor.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
// In the browser this registers DomFileInjectorJSHost.
builder.Services.AddDomFileInjector();

await builder.Build().RunAsync();
