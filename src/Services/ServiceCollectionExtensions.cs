using System;
using Microsoft.Extensions.DependencyInjection;
using Substantive.Blazor.JSInterop;

namespace Substantive.Blazor.Services;

/// <summary>
/// Registers the DOM file injector with an application's services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IDomFileInjector"/> as scoped: <see cref="DomFileInjectorJSHost"/> when
    /// running in the browser, else <see cref="DomFileInjectorJSRuntime"/>.
    /// </summary>
    /// <param name="services">The service collection to add the injector to.</param>
    /// <returns>The same service collection, for chaining.</returns>
    public static IServiceCollection AddDomFileInjector(this IServiceCollection services)
    {
        if (OperatingSystem.IsBrowser())
        {
            return services.AddScoped<IDomFileInjector, DomFileInjectorJSHost>();
        }

        return services.AddScoped<IDomFileInjector, DomFileInjectorJSRuntime>();
    }
}
