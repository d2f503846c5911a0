using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Substantive.Blazor.JSInterop;

/// <summary>
/// Provides functionality for dynamically injecting and removing JavaScript,
/// CSS, and other resources into the browser's Document Object Model (DOM) at
/// runtime.
/// </summary>
/// <param name="jsRuntime">
/// The JavaScript runtime abstraction used to execute DOM manipulation code in
/// the browser.
/// </param>
/// <param name="logger">
/// The logger instance used to record operational messages, warnings, and
/// errors.
/// </param>
/// <exception cref="ArgumentNullException">
/// Thrown if <paramref name="jsRuntime"/> is <see langword="null"/>.
/// </exception>
public sealed class DomFileInjectorJSRuntime(
   IJSRuntime jsRuntime,
   ILogger<DomFileInjectorJSRuntime>? logger = null
   ) : IDomFileInjector, IAsyncDisposable
{
   /// <summary>
   /// The static file path to the module that manages the injection logic.
   /// </summary>
   private const string DynamicFileLoaderPath =
      "../_content/Substantive.Blazor.JSInterop/dist/js/DynamicFileLoader.bundle.js";

   /// <summary>
   /// The underlying JavaScript runtime used to execute DOM manipulation
   /// code.
   /// </summary>
   private readonly IJSRuntime jsRuntime = jsRuntime
      ?? throw new ArgumentNullException(nameof(jsRuntime));

   /// <summary>
   /// The logger instance used for internal operational logging.
   /// </summary>
   private readonly ILogger<DomFileInjectorJSRuntime>? logger = logger;

   /// <summary>
   /// The cached task that resolves to the loaded JavaScript module
   /// reference.
   /// </summary>
   private Task<IJSObjectReference>? loaderModuleTask;

   /// <summary>
   /// Tracks whether this instance has been disposed.
   /// </summary>
   private bool disposed;

   /// <summary>
   /// Stores the set of JavaScript file paths successfully injected by this
   /// instance.
   /// </summary>
   private readonly HashSet<string> loadedJavaScriptFiles = new(
      StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Maps tags to the JavaScript file paths they were used to load.
   /// </summary>
   private readonly Dictionary<string, string> loadedJavaScriptTags = new(
      StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Stores the set of CSS file paths successfully injected by this
   /// instance.
   /// </summary>
   private readonly HashSet<string> loadedCssFiles = new(
      StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Maps tags to the stylesheet paths they were used to load.
   /// </summary>
   private readonly Dictionary<string, string> loadedCssTags = new(
      StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Stores the set of generic asset file paths successfully injected by
   /// this instance.
   /// </summary>
   private readonly HashSet<string> loadedAssetFiles = new(
      StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Semaphore used to manage thread-safe access to the CSS injection
   /// collection.
   /// </summary>
   private readonly SemaphoreSlim cssLock = new(1, 1);

   /// <summary>
   /// Semaphore used to manage thread-safe access to the JavaScript
   /// injection collection.
   /// </summary>
   private readonly SemaphoreSlim jsLock = new(1, 1);

   /// <summary>
   /// Semaphore used to manage thread-safe access to the asset injection
   /// collection.
   /// </summary>
   private readonly SemaphoreSlim assetLock = new(1, 1);

   /// <summary>
   /// Semaphore used to manage thread-safe access to the module loading
   /// logic.
   /// </summary>
   private readonly SemaphoreSlim loaderLock = new(1, 1);

   /// <summary>
   /// Semaphore used to manage thread-safe access to the internal
   /// JavaScript import lock logic.
   /// </summary>
   private readonly SemaphoreSlim importLock = new(1, 1);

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
   public async ValueTask<bool> LoadJavaScriptFileAsync(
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
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(scriptSrc);
      ArgumentException.ThrowIfNullOrWhiteSpace(scriptType);

      IJSObjectReference module =
         await InitializeJsModuleAsync(cancellationToken)
         .ConfigureAwait(false);

      // A five second wait prevents a stuck call from blocking the caller forever. On timeout the
      // method returns false without logging an error, so false means either the lock timed out or
      // the browser reported failure.
      if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
         .ConfigureAwait(false))
      {
         logger?.LogWarning($"Timeout acquiring JS lock for {scriptSrc}");
         return false;
      }

      bool result;
      try
      {
         // Paths compare case-insensitively, so "a.js" and "A.JS" count as one file and only the
         // first is injected.
         if (!loadedJavaScriptFiles.Contains(scriptSrc))
         {
            // The tag is also passed to the browser module. This lets unload by tag find the
            // element there independently of this tracking.
            result = await module.InvokeAsync<bool>(
               "loadJavaScriptFile",
               cancellationToken,
               scriptSrc,
               scriptType,
               async,
               defer,
               integrity,
               crossOrigin,
               noModule,
               referrerPolicy,
               nonce,
               fetchPriority,
               tag
               ).ConfigureAwait(false);

            // Only a load the browser reports as successful is tracked, so a failed load can be
            // retried with the same path.
            if (result)
            {
               loadedJavaScriptFiles.Add(scriptSrc);
            }

         }
         else
         {
            // A path that is already tracked reports success without calling the browser. The tag
            // below is still recorded for it, so a second tag can alias an existing load.
            result = true;
         }

         if (result && !string.IsNullOrWhiteSpace(tag))
         {
            // A tag that is already in use is overwritten to point at the new path. The earlier
            // path stays loaded but can no longer be reached through that tag.
            loadedJavaScriptTags[tag] = scriptSrc;
         }
      }
      finally
      {
         jsLock.Release();
      }
      return result;
   }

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
   /// <exception cref="ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public async ValueTask UnloadJavaScriptFileAsync(
      string scriptSrc,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(scriptSrc);

      if (delayAfterUnloadMilliseconds < 0)
      {
         throw new ArgumentOutOfRangeException(
            nameof(delayAfterUnloadMilliseconds),
            delayAfterUnloadMilliseconds,
            "Delay must be zero or positive.");
      }

      IJSObjectReference module =
         await InitializeJsModuleAsync(cancellationToken)
         .ConfigureAwait(false);

      if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
         .ConfigureAwait(false))
      {
         logger?.LogWarning(
            $"Timeout acquiring {nameof(jsLock)} for {scriptSrc} during unload. " +
            "Lock may be stuck."
            );
         return;
      }
      bool shouldDelay = false;
      try
      {
         if (loadedJavaScriptFiles.Contains(scriptSrc))
         {
            try
            {
               Task unloadTask = module.InvokeVoidAsync(
                  "unloadJavaScriptFile",
                  cancellationToken,
                  scriptSrc
                  ).AsTask();

               Task timeoutTask = Task.Delay(
                  TimeSpan.FromSeconds(5), cancellationToken
                  );

               // The timeout delay shares the caller's token. Cancelling makes the delay finish
               // first as canceled, which takes the timeout branch rather than throwing.
               Task completed = await Task.WhenAny(
                  unloadTask, timeoutTask
                  ).ConfigureAwait(false);

               // When the timeout wins, the unload call is left running and its result is never
               // observed. The file is still dropped from tracking below, so a later load will
               // inject it again even if the browser never finished removing it.
               if (completed == timeoutTask)
               {
                  logger?.LogWarning(
                     $"Timeout during unload JavaScript file: {scriptSrc}."
                     );
               }
               else
               {
                  await unloadTask.ConfigureAwait(false);
                  logger?.LogTrace(
                     $"Successfully unloaded JavaScript file: {scriptSrc}"
                     );
               }
            }
            catch (Exception ex)
            {
               logger?.LogError(
                  ex,
                  $"Failed to unload JavaScript file: {scriptSrc}"
                  );
            }

            // Tracking is cleared whether the browser unload succeeded, failed or timed out. This
            // keeps the path and tag sets from pointing at a file the caller has asked to remove.
            loadedJavaScriptFiles.Remove(scriptSrc);
            // Every tag that points at this path is removed, not only one. Several tags can share
            // one path because a repeat load of an already tracked path still records its tag.
            RemoveTagsForScript(scriptSrc);
            shouldDelay = delayAfterUnloadMilliseconds > 0;
         }
         else
         {
            logger?.LogDebug(
               $"Unload skipped: JavaScript file {scriptSrc} not currently " +
               $"tracked as loaded."
               );
         }
      }
      finally
      {
         jsLock.Release();
      }

      // The delay runs after the lock is released, so other JavaScript load and unload calls are
      // not held up for its length. It happens only when a tracked file was actually unloaded and
      // the delay is positive; zero skips it.
      if (shouldDelay)
      {
         await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken)
            .ConfigureAwait(false);
      }
   }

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
   /// <exception cref="ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public async ValueTask UnloadJavaScriptFileByTagAsync(
      string tag,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(tag);

      if (delayAfterUnloadMilliseconds < 0)
      {
         throw new ArgumentOutOfRangeException(
            nameof(delayAfterUnloadMilliseconds),
            delayAfterUnloadMilliseconds,
            "Delay must be zero or positive.");
      }

      IJSObjectReference module =
         await InitializeJsModuleAsync(cancellationToken)
         .ConfigureAwait(false);

      if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
         .ConfigureAwait(false))
      {
         logger?.LogWarning(
            $"Timeout acquiring {nameof(jsLock)} for tag {tag} during unload. " +
            $"Lock may be stuck."
             );
         return;
      }
      bool shouldDelay = false;
      try
      {
         // The tag resolves to the path recorded at load time. The browser is then asked to unload
         // that path, since it only knows the first tag of a source, and tracking is cleared by
         // that path, which also drops any other tags that share it.
         if (loadedJavaScriptTags.TryGetValue(tag, out string? scriptSrc))
         {
            try
            {
               Task unloadTask = module.InvokeVoidAsync(
                  "unloadJavaScriptFile",
                  cancellationToken,
                  scriptSrc
                  ).AsTask();

               Task timeoutTask = Task.Delay(
                  TimeSpan.FromSeconds(5), cancellationToken
                  );

               Task completed = await Task.WhenAny(
                  unloadTask, timeoutTask
                  ).ConfigureAwait(false);

               if (completed == timeoutTask)
               {
                  logger?.LogWarning(
                     $"Timeout during JavaScript unload for tag '{tag}'."
                     );
               }
               else
               {
                  await unloadTask.ConfigureAwait(false);
                  logger?.LogTrace(
                     $"Successfully unloaded JavaScript file tagged '{tag}'."
                     );
               }
            }
            catch (Exception ex)
            {
               logger?.LogError(
                  ex,
                  $"Failed to unload JavaScript for tag '{tag}'"
                  );
            }

            // The path and all its tags are cleared even when the browser call fails or times out,
            // matching unload by path.
            loadedJavaScriptFiles.Remove(scriptSrc);
            RemoveTagsForScript(scriptSrc);
            shouldDelay = delayAfterUnloadMilliseconds > 0;
         }
         else
         {
            logger?.LogDebug(
               $"Unload skipped: JavaScript tag {tag} not currently tracked as loaded."
            );
         }
      }
      finally
      {
         jsLock.Release();
      }

      if (shouldDelay)
      {
         await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken)
            .ConfigureAwait(false);
      }
   }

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
   public async ValueTask<bool> LoadCSSFileAsync(
      string src,
      string? integrity = null,
      string? crossOrigin = "anonymous",
      string? referrerPolicy = "strict-origin-when-cross-origin",
      string? media = null,
      string? nonce = null,
      string? fetchPriority = null,
      string? tag = null,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(src);

      IJSObjectReference module = await InitializeJsModuleAsync(cancellationToken)
         .ConfigureAwait(false);

      // Unlike the JavaScript methods, CSS and asset calls wait for their lock with no timeout and
      // stop only when the token is cancelled.
      await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);

      bool result;
      try
      {
         if (!loadedCssFiles.Contains(src))
         {
            result = await module.InvokeAsync<bool>(
               "loadCSSFile",
               cancellationToken,
               src,
               integrity,
               crossOrigin,
               referrerPolicy,
               media,
               nonce,
               fetchPriority,
               tag
               ).ConfigureAwait(false);

            if (result)
            {
               loadedCssFiles.Add(src);
            }

         }
         else
         {
            result = true;
         }

         // Tags follow the same rule as scripts: recorded on success or repeat load, and a reused
         // tag is overwritten.
         if (result && !string.IsNullOrWhiteSpace(tag))
         {
            loadedCssTags[tag] = src;
         }
      }
      finally
      {
         cssLock.Release();
      }
      return result;
   }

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
   /// <exception cref="ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public async ValueTask UnloadCSSFileAsync(
      string src,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(src);

      if (delayAfterUnloadMilliseconds < 0)
      {
         throw new ArgumentOutOfRangeException(
            nameof(delayAfterUnloadMilliseconds),
            delayAfterUnloadMilliseconds,
            "Delay must be zero or positive.");
      }

      IJSObjectReference module =
         await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

      await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);
      bool shouldDelay = false;
      try
      {
         if (loadedCssFiles.Contains(src))
         {
            // An exception from the browser call propagates here, and the stylesheet stays
            // tracked, so the unload can be retried.
            await module.InvokeVoidAsync(
               "unloadCSSFile",
               cancellationToken,
               src
               ).ConfigureAwait(false);

            loadedCssFiles.Remove(src);
            RemoveCssTagsForStylesheet(src);
            shouldDelay = delayAfterUnloadMilliseconds > 0;
         }
      }
      finally
      {
         cssLock.Release();
      }

      if (shouldDelay)
      {
         await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken)
            .ConfigureAwait(false);
      }
   }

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
   /// <exception cref="ArgumentOutOfRangeException">
   /// Thrown if <paramref name="delayAfterUnloadMilliseconds" /> is
   /// negative.
   /// </exception>
   public async ValueTask UnloadCSSFileByTagAsync(
      string tag,
      int delayAfterUnloadMilliseconds = 250,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(tag);

      if (delayAfterUnloadMilliseconds < 0)
      {
         throw new ArgumentOutOfRangeException(
            nameof(delayAfterUnloadMilliseconds),
            delayAfterUnloadMilliseconds,
            "Delay must be zero or positive.");
      }

      IJSObjectReference module =
         await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

      await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);
      bool shouldDelay = false;
      try
      {
         if (loadedCssTags.TryGetValue(tag, out string? src))
         {
            // Unloaded by path, since the browser only knows the first tag of a stylesheet. If
            // this call throws, the path and its tags stay tracked.
            await module.InvokeVoidAsync(
               "unloadCSSFile",
               cancellationToken,
               src
               ).ConfigureAwait(false);

            loadedCssFiles.Remove(src);
            // All tags sharing this stylesheet path are removed, since repeat loads with different
            // tags map several tags to one path.
            RemoveCssTagsForStylesheet(src);
            shouldDelay = delayAfterUnloadMilliseconds > 0;
         }
         else
         {
            logger?.LogDebug(
               $"Unload skipped: CSS tag {tag} not currently tracked as loaded."
               );
         }
      }
      finally
      {
         cssLock.Release();
      }

      if (shouldDelay)
      {
         await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken)
            .ConfigureAwait(false);
      }
   }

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
   public async ValueTask<bool> LoadAssetFileAsync(
      string src,
      string? crossOrigin = null,
      string? referrerPolicy = "strict-origin-when-cross-origin",
      string? nonce = null,
      string? fetchPriority = null,
      CancellationToken cancellationToken = default)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(src);

      IJSObjectReference module = await InitializeJsModuleAsync(cancellationToken)
         .ConfigureAwait(false);

      await assetLock.WaitAsync(cancellationToken).ConfigureAwait(false);

      bool result;
      try
      {
         // Assets are tracked only by path, case-insensitively. They have no tag and no unload
         // method, so a tracked asset stays tracked for the life of this instance.
         if (!loadedAssetFiles.Contains(src))
         {
            result = await module.InvokeAsync<bool>(
               "loadAssetFile",
               cancellationToken,
               src,
               crossOrigin,
               referrerPolicy,
               nonce,
               fetchPriority
               ).ConfigureAwait(false);

            if (result)
            {
               loadedAssetFiles.Add(src);
            }

         }
         else
         {
            result = true;
         }

      }
      finally
      {
         assetLock.Release();
      }
      return result;
   }

   /// <summary>
   /// Initializes the loading of the internal JavaScript module using a
   /// lazy-caching strategy.
   /// </summary>
   /// <param name="cancellationToken">
   /// The token to monitor for cancellation requests.
   /// </param>
   /// <returns>The JavaScript module object reference.</returns>
   private async Task<IJSObjectReference> InitializeJsModuleAsync(
      CancellationToken cancellationToken)
   {
      await loaderLock.WaitAsync(cancellationToken).ConfigureAwait(false);
      try
      {
         // A faulted or canceled import is replaced on the next call, so one failed or canceled
         // import does not poison the instance for good. A task still pending is kept and shared,
         // even if it later fails.
         if (loaderModuleTask is null || loaderModuleTask.IsFaulted
            || loaderModuleTask.IsCanceled)
         {
            // The token passed here belongs to whichever caller starts the import. If that caller
            // cancels, every caller currently awaiting the shared task sees the cancellation, and
            // the next call starts a fresh import.
            loaderModuleTask = jsRuntime.InvokeAsync<IJSObjectReference>(
               "import",
               cancellationToken,
               DynamicFileLoaderPath
               ).AsTask();
         }
      }
      finally
      {
         loaderLock.Release();
      }

      // Every concurrent caller awaits the same cached task, so the module is imported at most
      // once while that task is pending or has succeeded. The lock only guards choosing or
      // replacing the task; the awaiting happens outside it, so a slow import never blocks other
      // callers from reaching this point.
      return await loaderModuleTask.ConfigureAwait(false);
   }

   /// <summary>
   /// Removes cached tags that refer to the provided script source.
   /// </summary>
   /// <param name="scriptSrc">The script source whose tags should be removed.</param>
   private void RemoveTagsForScript(string scriptSrc)
   {
      // Returning early on an empty map skips building the query and the list.
      if (loadedJavaScriptTags.Count == 0) return;

      // The matching keys are copied to a list first, because removing entries from the dictionary
      // while enumerating it would throw.
      List<string> tagsToRemove = loadedJavaScriptTags
         .Where(entry => string.Equals(
            entry.Value,
            scriptSrc,
            StringComparison.OrdinalIgnoreCase))
         .Select(entry => entry.Key)
         .ToList();

      foreach (string tag in tagsToRemove)
      {
         loadedJavaScriptTags.Remove(tag);
      }
   }

   /// <summary>
   /// Removes cached tags that refer to the provided CSS source.
   /// </summary>
   /// <param name="cssSrc">The CSS source whose tags should be removed.</param>
   private void RemoveCssTagsForStylesheet(string cssSrc)
   {
      if (loadedCssTags.Count == 0) return;

      // The matching keys are copied before removal for the same enumeration reason as for
      // scripts.
      List<string> tagsToRemove = loadedCssTags
         .Where(entry => string.Equals(
            entry.Value,
            cssSrc,
            StringComparison.OrdinalIgnoreCase))
         .Select(entry => entry.Key)
         .ToList();

      foreach (string tag in tagsToRemove)
      {
         loadedCssTags.Remove(tag);
      }
   }

   /// <summary>
   /// Asynchronously releases all unmanaged and managed resources consumed by
   /// this instance, including cached JavaScript module references and
   /// internal lock primitives.
   /// </summary>
   /// <returns>
   /// A value task representing the asynchronous disposal operation.
   /// </returns>
   public async ValueTask DisposeAsync()
   {
      // A second call returns at once. This flag is not checked by the other methods, and it is
      // not synchronized with them.
      if (disposed) return;
      disposed = true;

      // The locks are disposed before the module reference. A call still waiting on or releasing
      // one of them after this point would hit a disposed semaphore.
      cssLock.Dispose();
      jsLock.Dispose();
      assetLock.Dispose();
      loaderLock.Dispose();
      importLock.Dispose();

      try
      {
         // Only an import that already succeeded is disposed. A pending import is not awaited, so
         // its module reference, if it arrives later, is not disposed here.
         if (loaderModuleTask is { IsCompletedSuccessfully: true })
         {
            IJSObjectReference module =
               await loaderModuleTask.ConfigureAwait(false);

            await module.DisposeAsync().ConfigureAwait(false);
         }
      }
      catch (Exception ex)
      {
         // Failures are logged and swallowed, so disposal never throws for a module that could not
         // be released.
         logger?.LogError(
            ex,
            "Failed to dispose JavaScript module reference for " +
            "DynamicFileLoader");
      }
      GC.SuppressFinalize(this);
   }

}
