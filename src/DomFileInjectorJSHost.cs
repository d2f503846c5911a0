/*
 * Loads and unloads script, stylesheet and asset files in the browser through the imported JS
 * functions. It keeps a case-insensitive record of what it has loaded, so repeated requests skip
 * the browser call. Every load and unload method first runs InitializeJsModuleAsync, which imports
 * the module once, and then takes the lock for its file kind before reading or changing that
 * kind's sets and tag maps. Tags map a caller-chosen name to one source, and unloading by source
 * or by tag removes the source and every tag pointing to it. Load methods return false when the
 * browser reports failure, and the script loader also returns false when its lock is not acquired
 * within five seconds.
 */
using Substantive.Blazor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Substantive.Blazor.JSInterop;

/// <summary>
/// Blazor WASM browser-side JavaScript interop for loading external JS and CSS files into the browser DOM.
/// </summary>
[SupportedOSPlatform("browser")]
public partial class DomFileInjectorJSHost : IDomFileInjector, IAsyncDisposable
{
    /// <summary>
    /// The module at ModuleUrl is registered under this name, and the JSImport attributes in the
    /// other part of the class look functions up by the same name, so the two must match.
    /// </summary>
    private const string ES6ModuleName = "BrowserDynamicFileLoader";
    private const string ModuleUrl = "../_content/Substantive.Blazor.JSInterop/dist/js/DynamicFileLoader.bundle.js";
    // Track loaded files and keyed tags
    private readonly HashSet<string> loadedJavaScriptFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each tag to the source it was last recorded with. Several tags may point to one source,
    /// but a tag points to only one source.
    /// </summary>
    private readonly Dictionary<string, string> loadedJavaScriptTags = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> loadedCssFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> loadedCssTags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// No method here removes entries, so an asset loaded once is never requested from the browser
    /// again by this instance.
    /// </summary>
    private readonly HashSet<string> loadedAssetFiles = new(StringComparer.OrdinalIgnoreCase);
    // Locks to prevent concurrent mutation from multiple async callers
    private readonly SemaphoreSlim jsLock = new(1, 1);
    /// <summary>
    /// The CSS and asset locks are awaited with no time limit, unlike jsLock, so those callers wait
    /// until the lock frees or the token is cancelled.
    /// </summary>
    private readonly SemaphoreSlim cssLock = new(1, 1);
    private readonly SemaphoreSlim assetLock = new(1, 1);
    /// <summary>
    /// Serializes the module import so that concurrent first callers do not import it twice.
    /// </summary>
    private readonly SemaphoreSlim loaderLock = new(1, 1);
    /// <summary>
    /// With no logger, every log call is skipped through the null-conditional operator.
    /// </summary>
    private readonly ILogger<DomFileInjectorJSHost>? logger;
    /// <summary>
    /// Set only after ImportAsync succeeds, so the next caller retries a failed import.
    /// </summary>
    private bool loaderInitialized;
    /// <summary>
    /// Makes a second DisposeAsync call return without disposing the semaphores again.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DomFileInjectorJSHost"/> class.
    /// </summary>
    public DomFileInjectorJSHost(ILogger<DomFileInjectorJSHost>? logger = null)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns true when the source was newly loaded or was already tracked. An already tracked
    /// source is not sent to the browser again, so new attributes such as scriptType or integrity
    /// are ignored, but a supplied tag is still recorded for it.
    /// </summary>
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

        // The module must be imported before any JS_ call, since those calls resolve through
        // ES6ModuleName.
        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        // Waits at most five seconds. On timeout nothing is loaded or recorded, and false is
        // returned, the same result as a browser failure. A cancelled token throws here instead.
        if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
        {
            logger?.LogWarning("Timeout acquiring JS lock for " + scriptSrc);
            return false;
        }

        try
        {
            bool success;
            if (!loadedJavaScriptFiles.Contains(scriptSrc))
            {
                success = await JS_LoadJavaScriptFileAsync(scriptSrc, scriptType, async, defer, integrity, crossOrigin,
                    noModule, referrerPolicy, nonce, fetchPriority, tag).ConfigureAwait(false);

                // A false result leaves the source untracked, so a later call retries the browser
                // load, and no tag is recorded.
                if (success)
                {
                    loadedJavaScriptFiles.Add(scriptSrc);
                }
            }
            else
            {
                success = true;
            }

            // Example: loading a.js with tag x and then b.js with tag x leaves x pointing to b.js,
            // while a.js stays loaded with no tag.
            if (success && !string.IsNullOrWhiteSpace(tag))
            {
                loadedJavaScriptTags[tag!] = scriptSrc;
            }

            return success;
        }
        finally
        {
            jsLock.Release();
        }
    }


    /// <summary>
    /// Removes the source from tracking whenever it was tracked, even if the browser call times out
    /// or throws, because both outcomes are only logged.
    /// </summary>
    public async ValueTask UnloadJavaScriptFileAsync(
        string scriptSrc, 
        int delayAfterUnloadMilliseconds = 250,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scriptSrc);
        if (delayAfterUnloadMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delayAfterUnloadMilliseconds), delayAfterUnloadMilliseconds,
                "Delay must be zero or positive.");
        }

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        // A lock timeout returns silently and leaves the file loaded and tracked.
        if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
        {
            logger?.LogWarning($"Timeout acquiring {nameof(jsLock)} for {scriptSrc} during unload. Lock may be stuck.");
            return;
        }

        // Decided inside the lock but awaited after the lock is released, so other callers are not
        // held up by the pause.
        var shouldDelay = false;
        try
        {
            if (loadedJavaScriptFiles.Contains(scriptSrc))
            {
                try
                {
                    var unloadTask = JS_UnloadJavaScriptFileAsync(scriptSrc);
                    // A timeout does not cancel the browser unload; Task.WhenAny only stops
                    // waiting for it. If cancellationToken is cancelled, this delay completes
                    // first as cancelled, so the cancellation is logged as a timeout rather than
                    // thrown here.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                    var completed = await Task.WhenAny(unloadTask, timeoutTask).ConfigureAwait(false);

                    if (completed == timeoutTask)
                    {
                        logger?.LogWarning("Timeout during JavaScript unload for " + scriptSrc + ".");
                    }
                    else
                    {
                        // Awaiting the finished task surfaces any JS exception into the catch
                        // below.
                        await unloadTask.ConfigureAwait(false);
                        logger?.LogTrace("Successfully unloaded JavaScript file: " + scriptSrc);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Failed to unload JavaScript file: " + scriptSrc);
                }

                loadedJavaScriptFiles.Remove(scriptSrc);
                RemoveTagsForScript(scriptSrc);
                // A zero delay skips the pause. With a cancelled token, the later delay throws
                // TaskCanceledException after tracking has already been updated.
                shouldDelay = delayAfterUnloadMilliseconds > 0;
            }
            else
            {
                logger?.LogDebug("Unload skipped: JavaScript file " + scriptSrc + " not currently tracked as loaded.");
            }
        }
        finally
        {
            jsLock.Release();
        }

        if (shouldDelay)
        {
            await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves the tag to its recorded source and unloads that source, which also drops every
    /// other tag sharing it. An unknown tag is only logged.
    /// </summary>
    public async ValueTask UnloadJavaScriptFileByTagAsync(
        string tag,
        int delayAfterUnloadMilliseconds = 250,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        if (delayAfterUnloadMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delayAfterUnloadMilliseconds), delayAfterUnloadMilliseconds,
                "Delay must be zero or positive.");
        }

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        if (!await jsLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
        {
            logger?.LogWarning($"Timeout acquiring {nameof(jsLock)} for tag {tag} during unload. Lock may be stuck.");
            return;
        }

        var shouldDelay = false;
        try
        {
            // Only tags recorded here are unloaded; the browser side and local tracking both use
            // the source the tag last pointed at, since the browser only knows a source's first tag.
            if (loadedJavaScriptTags.TryGetValue(tag, out var scriptSrc))
            {
                try
                {
                    var unloadTask = JS_UnloadJavaScriptFileAsync(scriptSrc);
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                    var completed = await Task.WhenAny(unloadTask, timeoutTask).ConfigureAwait(false);

                    if (completed == timeoutTask)
                    {
                        logger?.LogWarning("Timeout during JavaScript unload for tag '" + tag + "'.");
                    }
                    else
                    {
                        await unloadTask.ConfigureAwait(false);
                        logger?.LogInfo("Successfully unloaded JavaScript file tagged '" + tag + "'.");
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Failed to unload JavaScript for tag '" + tag + "'");
                }

                // Removing by source as well as by tag keeps the file set and the tag map
                // consistent, so a later load of the same source goes to the browser again.
                loadedJavaScriptFiles.Remove(scriptSrc);
                RemoveTagsForScript(scriptSrc);
                shouldDelay = delayAfterUnloadMilliseconds > 0;
            }
            else
            {
                logger?.LogDebug("Unload skipped: JavaScript tag " + tag + " not currently tracked as loaded.");
            }
        }
        finally
        {
            jsLock.Release();
        }

        if (shouldDelay)
        {
            await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Follows the script loader but waits on cssLock with no time limit. It therefore never
    /// returns false because of lock contention; false comes only from the browser call.
    /// </summary>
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

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            bool success;
            if (!loadedCssFiles.Contains(src))
            {
                success = await JS_LoadCSSFileAsync(src, integrity, crossOrigin, referrerPolicy, media, nonce,
                    fetchPriority, tag).ConfigureAwait(true);

                if (success)
                {
                    loadedCssFiles.Add(src);
                }
            }
            else
            {
                success = true;
            }

            // A tag supplied for an already tracked stylesheet is still recorded, and it is
            // repointed if it named a different stylesheet.
            if (success && !string.IsNullOrWhiteSpace(tag))
            {
                loadedCssTags[tag!] = src;
            }

            return success;
        }
        finally
        {
            cssLock.Release();
        }
    }

    /// <summary>
    /// Unlike the script unload, the browser call is awaited with no timeout or catch. A JS
    /// exception therefore propagates after the lock is released and leaves the stylesheet tracked.
    /// </summary>
    public async ValueTask UnloadCSSFileAsync(
        string src,
        int delayAfterUnloadMilliseconds = 250,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(src);
        if (delayAfterUnloadMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delayAfterUnloadMilliseconds), delayAfterUnloadMilliseconds,
                "Delay must be zero or positive.");
        }

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (loadedCssFiles.Contains(src))
            {
                await JS_UnloadCSSFileAsync(src).ConfigureAwait(false);
                loadedCssFiles.Remove(src);
                RemoveCssTagsForStylesheet(src);
            }
        }
        finally
        {
            cssLock.Release();
        }

        // This pause runs whether or not the stylesheet was tracked. With a zero delay, Task.Delay
        // completes at once.
        await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the tag to a stylesheet and unloads it by source, then pauses only when something
    /// was unloaded and the delay is positive.
    /// </summary>
    public async ValueTask UnloadCSSFileByTagAsync(
        string tag,
        int delayAfterUnloadMilliseconds = 250,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        if (delayAfterUnloadMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delayAfterUnloadMilliseconds), delayAfterUnloadMilliseconds,
                "Delay must be zero or positive.");
        }

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        await cssLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var shouldDelay = false;
        try
        {
            if (loadedCssTags.TryGetValue(tag, out var src))
            {
                // A JS exception here skips the tracking updates and propagates, while the finally
                // block still releases cssLock.
                await JS_UnloadCSSFileAsync(src).ConfigureAwait(false);
                loadedCssFiles.Remove(src);
                RemoveCssTagsForStylesheet(src);
                shouldDelay = delayAfterUnloadMilliseconds > 0;
            }
            else
            {
                logger?.LogDebug("Unload skipped: CSS tag " + tag + " not currently tracked as loaded.");
            }
        }
        finally
        {
            cssLock.Release();
        }

        if (shouldDelay)
        {
            await Task.Delay(delayAfterUnloadMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes no tag and waits on assetLock with no limit. A tracked source returns true with no
    /// browser call.
    /// </summary>
    public async ValueTask<bool> LoadAssetFileAsync(
        string src,
        string? crossOrigin = null,
        string? referrerPolicy = "strict-origin-when-cross-origin",
        string? nonce = null,
        string? fetchPriority = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(src);

        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);

        await assetLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            bool success;
            if (!loadedAssetFiles.Contains(src))
            {
                success = await JS_LoadAssetFileAsync(src, crossOrigin, referrerPolicy, nonce, fetchPriority).ConfigureAwait(false);
                if (success)
                {
                    loadedAssetFiles.Add(src);
                }
            }
            else
            {
                success = true;
            }

            return success;
        }
        finally
        {
            assetLock.Release();
        }
    }

    /// <summary>
    /// Called at the start of every load and unload. After the first success it only takes and
    /// releases loaderLock. If ImportAsync throws or is cancelled, the flag stays false and the
    /// exception reaches the caller before any file lock is taken.
    /// </summary>
    private async ValueTask InitializeJsModuleAsync(CancellationToken cancellationToken = default)
    {
        await loaderLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!loaderInitialized)
            {
                await JSHost.ImportAsync(
                    ES6ModuleName,
                    ModuleUrl,
                    cancellationToken).ConfigureAwait(false);

                loaderInitialized = true;
            }
        }
        finally
        {
            loaderLock.Release();
        }
    }

    /// <summary>
    /// Removes every tag whose recorded source matches, comparing case-insensitively like the maps'
    /// own comparer. Matching keys are collected into a list first and removed afterwards. Both
    /// callers hold jsLock while calling it, so no other caller changes the map meanwhile.
    /// </summary>
    private void RemoveTagsForScript(string scriptSrc)
    {
        if (loadedJavaScriptTags.Count == 0) return;

        var keysToRemove = loadedJavaScriptTags
            .Where(entry => string.Equals(entry.Value, scriptSrc, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            loadedJavaScriptTags.Remove(key);
        }
    }

    /// <summary>
    /// Does the same for the CSS tag map, and both callers hold cssLock while calling it.
    /// </summary>
    private void RemoveCssTagsForStylesheet(string cssSrc)
    {
        if (loadedCssTags.Count == 0) return;

        var keysToRemove = loadedCssTags
            .Where(entry => string.Equals(entry.Value, cssSrc, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            loadedCssTags.Remove(key);
        }
    }

    /// <summary>
    /// Disposes the four semaphores without waiting for current holders and without unloading any
    /// tracked file from the page. After disposal, a load or unload call throws
    /// ObjectDisposedException from loaderLock.WaitAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;

        disposed = true;
        assetLock.Dispose();
        cssLock.Dispose();
        jsLock.Dispose();
        loaderLock.Dispose();

        GC.SuppressFinalize(this);
    }
}
