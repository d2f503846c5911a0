using System.Threading;
using System.Threading.Tasks;

namespace Substantive.Blazor.JSInterop;

/// <summary>
/// Defines a contract for dynamically injecting and removing assets from the
/// document.
/// </summary>
public interface IDomFileInjector
{
   /// <summary>
   /// Asynchronously injects a JavaScript file into the browser's DOM.
   /// </summary>
   /// <param name="scriptSrc">
   /// The URL or file path of the JavaScript file to inject.
   /// </param>
   /// <param name="scriptType">
   /// The MIME type of the script (e.g., <c>"text/javascript"</c> or
   /// <c>"module"</c>).
   /// </param>
   /// <param name="async">
   /// Indicates whether the script should execute asynchronously.
   /// </param>
   /// <param name="defer">
   /// Indicates whether the script execution should be deferred until the
   /// document is parsed.
   /// </param>
   /// <param name="integrity">
   /// The Subresource Integrity (SRI) hash to verify the script's contents.
   /// </param>
   /// <param name="crossOrigin">
   /// The CORS settings used when fetching the script.
   /// </param>
   /// <param name="noModule">
   /// Prevents the script from running in browsers that support ES modules.
   /// </param>
   /// <param name="referrerPolicy">
   /// The referrer policy to apply to the script request.
   /// </param>
   /// <param name="nonce">
   /// A cryptographic nonce for Content Security Policy (CSP) validation.
   /// </param>
   /// <param name="fetchPriority">
   /// Hints the priority of the resource fetch operation.
   /// </param>
   /// <param name="tag">
   /// A unique identifier for later unloading or removal.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous operation; the result is
   /// <see langword="true"/> if the script loaded successfully.
   /// </returns>
   public ValueTask<bool> LoadJavaScriptFileAsync(
      string scriptSrc,
      string scriptType = "text/javascript",
      bool async = false,
      bool defer = false,
      string? integrity = null,
      string? crossOrigin = "anonymous",
      bool noModule = false,
      string? referrerPolicy = "strict-origin-when-cross-origin",
      string? nonce = null,
      string? fetchPriority = null,
      string? tag = null,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Asynchronously removes a previously injected JavaScript file from the
   /// DOM.
   /// </summary>
   /// <param name="scriptSrc">
   /// The file path of the JavaScript file to remove.
   /// </param>
   /// <param name="delayAfterUnloadMilliseconds">
   /// The milliseconds to wait after unloading to allow the browser to
   /// garbage collect the script context.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous cleanup operation.
   /// </returns>
   /// <exception cref="System.ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public ValueTask UnloadJavaScriptFileAsync(
      string scriptSrc,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Removes a previously injected JavaScript file using a unique tag.
   /// </summary>
   /// <param name="tag">The unique tag identifying the JavaScript file.</param>
   /// <param name="delayAfterUnloadMilliseconds">
   /// The delay before resolving the task.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous cleanup operation.
   /// </returns>
   /// <exception cref="System.ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public ValueTask UnloadJavaScriptFileByTagAsync(
      string tag,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Asynchronously injects a CSS file into the browser's DOM.
   /// </summary>
   /// <param name="src">The URL or file path of the CSS file to inject.</param>
   /// <param name="integrity">
   /// The Subresource Integrity (SRI) hash to verify the stylesheet's contents.
   /// </param>
   /// <param name="crossOrigin">
   /// The CORS settings used when fetching the stylesheet.
   /// </param>
   /// <param name="referrerPolicy">
   /// The referrer policy to apply to the injected CSS file request.
   /// </param>
   /// <param name="media">
   /// The media query string defining the conditions under which the CSS file applies.
   /// </param>
   /// <param name="nonce">
   /// A cryptographic nonce for Content Security Policy (CSP) validation.
   /// </param>
   /// <param name="fetchPriority">
   /// Hints the priority of the resource fetch operation.
   /// </param>
   /// <param name="tag">
   /// A unique identifier for later unloading or restoration.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous DOM injection operation; the
   /// result is <see langword="true"/> if the stylesheet loaded successfully.
   /// </returns>
   public ValueTask<bool> LoadCSSFileAsync(
      string src,
      string? integrity = null,
      string? crossOrigin = "anonymous",
      string? referrerPolicy = "strict-origin-when-cross-origin",
      string? media = null,
      string? nonce = null,
      string? fetchPriority = null,
      string? tag = null,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Asynchronously removes a previously injected CSS file from the DOM.
   /// </summary>
   /// <param name="src">The URL or file path of the CSS file to remove.</param>
   /// <param name="delayAfterUnloadMilliseconds">
   /// The milliseconds to wait after unloading to allow the browser to
   /// garbage collect the style context.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous DOM cleanup operation.
   /// </returns>
   /// <exception cref="System.ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public ValueTask UnloadCSSFileAsync(
      string src,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Removes a previously injected CSS file using a unique tag.
   /// </summary>
   /// <param name="tag">The unique tag identifying the CSS file.</param>
   /// <param name="delayAfterUnloadMilliseconds">
   /// The delay before resolving the task.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>A value task representing the DOM cleanup operation.</returns>
   /// <exception cref="System.ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public ValueTask UnloadCSSFileByTagAsync(
      string tag,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default
      );

   /// <summary>
   /// Asynchronously preloads a generic asset file into the browser's DOM.
   /// </summary>
   /// <param name="src">The URL or file path of the asset file to preload.</param>
   /// <param name="crossOrigin">
   /// The CORS settings used when preloading the asset file.
   /// </param>
   /// <param name="referrerPolicy">
   /// The referrer policy to apply to the asset file request.
   /// </param>
   /// <param name="nonce">
   /// A cryptographic nonce for Content Security Policy (CSP) validation.
   /// </param>
   /// <param name="fetchPriority">
   /// Hints the priority of the resource fetch operation.
   /// </param>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>
   /// A value task representing the asynchronous DOM injection operation; the
   /// result is <see langword="true"/> if the asset loaded successfully.
   /// </returns>
   public ValueTask<bool> LoadAssetFileAsync(
      string src,
      string? crossOrigin = null,
      string? referrerPolicy = "strict-origin-when-cross-origin",
      string? nonce = null,
      string? fetchPriority = null,
      CancellationToken cancellationToken = default
      );
}
