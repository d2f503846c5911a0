/*
 * Declares the source-generated bindings from C# to functions exported by the JavaScript module
 * registered under ES6ModuleName, which the other part of this class imports before any of them is
 * called. Load functions return a JS promise of a boolean, marshalled as Task<bool>, and unload
 * functions return a plain Task.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Substantive.Blazor.JSInterop;

/// <summary>
/// Blazor WASM browser-side JavaScript interop for loading external JS and CSS files into the browser DOM.
/// </summary>
[SupportedOSPlatform("browser")]
public partial class DomFileInjectorJSHost
{
  #region JS Imports

  /// <summary>
  /// Each argument is marshalled as the JS type named in its attribute, and C# null strings reach
  /// JavaScript as null. The defaults here are not relied on, because the host passes every
  /// argument explicitly.
  /// </summary>
  [JSImport("loadJavaScriptFile", ES6ModuleName)]
  [return: JSMarshalAs<JSType.Promise<JSType.Boolean>>]
  private static partial Task<bool> JS_LoadJavaScriptFileAsync(
    string scriptSrc,
    [JSMarshalAs<JSType.String>] string scriptType = "text/javascript",
    [JSMarshalAs<JSType.Boolean>] bool async = false,
    [JSMarshalAs<JSType.Boolean>] bool defer = false,
    [JSMarshalAs<JSType.String>] string integrity = null,
    [JSMarshalAs<JSType.String>] string crossOrigin = "anonymous",
    [JSMarshalAs<JSType.Boolean>] bool noModule = false,
    [JSMarshalAs<JSType.String>] string referrerPolicy = "strict-origin-when-cross-origin",
    [JSMarshalAs<JSType.String>] string nonce = null,
    [JSMarshalAs<JSType.String>] string fetchPriority = null,
    [JSMarshalAs<JSType.String>] string tag = null);

  /// <summary>
  /// Returns a Task with no result, so the host learns only whether the call completed or threw.
  /// </summary>
  [JSImport("unloadJavaScriptFile", ES6ModuleName)]
  private static partial Task JS_UnloadJavaScriptFileAsync(string scriptSrc);

  [JSImport("unloadJavaScriptFileByTag", ES6ModuleName)]
  private static partial Task JS_UnloadJavaScriptFileByTagAsync(string tag);

  [JSImport("loadCSSFile", ES6ModuleName)]
  [return: JSMarshalAs<JSType.Promise<JSType.Boolean>>]
  private static partial Task<bool> JS_LoadCSSFileAsync(
    string src,
    [JSMarshalAs<JSType.String>] string integrity = null,
    [JSMarshalAs<JSType.String>] string crossOrigin = "anonymous",
    [JSMarshalAs<JSType.String>] string referrerPolicy = "strict-origin-when-cross-origin",
    [JSMarshalAs<JSType.String>] string media = null,
    [JSMarshalAs<JSType.String>] string nonce = null,
    [JSMarshalAs<JSType.String>] string fetchPriority = null,
    [JSMarshalAs<JSType.String>] string tag = null);

  [JSImport("unloadCSSFile", ES6ModuleName)]
  private static partial Task JS_UnloadCSSFileAsync(string src);

  [JSImport("unloadCSSFileByTag", ES6ModuleName)]
  private static partial Task JS_UnloadCSSFileByTagAsync(string tag);

  /// <summary>
  /// Assets have no tag parameter and no unload binding. Here crossOrigin defaults to null, not
  /// anonymous as in the script and CSS loaders.
  /// </summary>
  [JSImport("loadAssetFile", ES6ModuleName)]
  [return: JSMarshalAs<JSType.Promise<JSType.Boolean>>]
  private static partial Task<bool> JS_LoadAssetFileAsync(
    string src,
    [JSMarshalAs<JSType.String>] string crossOrigin = null,
    [JSMarshalAs<JSType.String>] string referrerPolicy = "strict-origin-when-cross-origin",
    [JSMarshalAs<JSType.String>] string nonce = null,
    [JSMarshalAs<JSType.String>] string fetchPriority = null);

  #endregion
}
