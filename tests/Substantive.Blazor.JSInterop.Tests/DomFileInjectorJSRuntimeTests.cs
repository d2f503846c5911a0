/*
 * Unit tests for DomFileInjectorJSRuntime that run it against RecordingJSRuntime, which acts as
 * both the JS runtime and the imported module, and assert on the ordered text of the calls it
 * receives. Each test gets a new class instance, so the recorder starts empty and the injector has
 * not yet imported its module; the import is the first call any test sends. The tests pin down the
 * tracking rules: sources and tags match regardless of case, only successful loads are tracked, a
 * repeated load returns true without a call, unloading something untracked sends nothing, tags
 * resolve to their source, and arguments are checked before anything is sent. The last test covers
 * the registration off the browser and disposal through the scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Substantive.Blazor.Services;

namespace Substantive.Blazor.JSInterop.Tests;

public class DomFileInjectorJSRuntimeTests
{
    /// <summary>
    /// The module import as the recorder writes it; it is the first entry in every test that
    /// reaches JS.
    /// </summary>
    private const string Import = "import(../_content/Substantive.Blazor.JSInterop/dist/js/DynamicFileLoader.bundle.js)";
    private readonly RecordingJSRuntime js = new();
    private readonly DomFileInjectorJSRuntime injector;

    public DomFileInjectorJSRuntimeTests() => injector = new DomFileInjectorJSRuntime(js);

    [Fact]
    public async Task EachJobCallsItsModuleFunctionWithItsArgumentsInOrder()
    {
        // Every option is set to a non-default value here, so the first expected line shows the
        // argument order of the JS function, while b.js below takes all the defaults.
        Assert.True(await injector.LoadJavaScriptFileAsync("a.js", "module", true, true, "sha256-a", "use-credentials",
            true, "no-referrer", "n1", "high", "js"));
        // Unloading by tag sends the tracked source, not the tag, as unloadJavaScriptFile(a.js)
        // shows; the delay of 0 is not among the sent arguments.
        await injector.UnloadJavaScriptFileByTagAsync("js", 0);
        Assert.True(await injector.LoadJavaScriptFileAsync("b.js"));
        await injector.UnloadJavaScriptFileAsync("b.js", 0);
        // An explicit null crossOrigin stays null, whereas b.css below, left unset, is sent as
        // anonymous.
        Assert.True(await injector.LoadCSSFileAsync("a.css", "sha256-c", null, "origin", "print", "n2", "low", "css"));
        await injector.UnloadCSSFileByTagAsync("css", 0);
        Assert.True(await injector.LoadCSSFileAsync("b.css"));
        await injector.UnloadCSSFileAsync("b.css", 0);
        Assert.True(await injector.LoadAssetFileAsync("a.txt", "anonymous", "origin", "n3", "auto"));

        Assert.Equal(
        [
            Import,
            "loadJavaScriptFile(a.js, module, True, True, sha256-a, use-credentials, True, no-referrer, n1, high, js)",
            "unloadJavaScriptFile(a.js)",
            "loadJavaScriptFile(b.js, text/javascript, False, False, null, anonymous, False, strict-origin-when-cross-origin, null, null, null)",
            "unloadJavaScriptFile(b.js)",
            "loadCSSFile(a.css, sha256-c, null, origin, print, n2, low, css)",
            "unloadCSSFile(a.css)",
            "loadCSSFile(b.css, null, anonymous, strict-origin-when-cross-origin, null, null, null, null)",
            "unloadCSSFile(b.css)",
            "loadAssetFile(a.txt, anonymous, origin, n3, auto)",
        ], js.Calls);
    }

    [Fact]
    public async Task ARepeatLoadInAnotherCaseIsNotSentAgainAndIsTrue()
    {
        Assert.True(await injector.LoadJavaScriptFileAsync("a.js"));
        // The upper-case repeats match the tracked sources, so they return true and send nothing;
        // each load function appears once after the single import.
        Assert.True(await injector.LoadJavaScriptFileAsync("A.JS"));
        Assert.True(await injector.LoadCSSFileAsync("a.css"));
        Assert.True(await injector.LoadCSSFileAsync("A.CSS"));
        Assert.True(await injector.LoadAssetFileAsync("a.txt"));
        Assert.True(await injector.LoadAssetFileAsync("A.TXT"));

        Assert.Equal(["import", "loadJavaScriptFile", "loadCSSFile", "loadAssetFile"], Names());
    }

    [Fact]
    public async Task AFailedLoadIsNotTrackedAndIsSentAgain()
    {
        // Every load function now resolves to false.
        js.LoadResult = false;
        Assert.False(await injector.LoadJavaScriptFileAsync("a.js", tag: "t"));
        Assert.False(await injector.LoadCSSFileAsync("a.css", tag: "t"));
        Assert.False(await injector.LoadAssetFileAsync("a.txt"));
        // Nothing was tracked, so there is nothing to unload.
        await injector.UnloadJavaScriptFileAsync("a.js", 0);
        await injector.UnloadJavaScriptFileByTagAsync("t", 0);
        await injector.UnloadCSSFileAsync("a.css", 0);
        await injector.UnloadCSSFileByTagAsync("t", 0);

        js.LoadResult = true;
        // With loads succeeding again, each source is sent anew, which shows the failed attempts
        // left no record.
        Assert.True(await injector.LoadJavaScriptFileAsync("a.js"));
        Assert.True(await injector.LoadCSSFileAsync("a.css"));
        Assert.True(await injector.LoadAssetFileAsync("a.txt"));

        Assert.Equal(["import", "loadJavaScriptFile", "loadCSSFile", "loadAssetFile",
            "loadJavaScriptFile", "loadCSSFile", "loadAssetFile"], Names());
    }

    [Fact]
    public async Task ASecondTagAliasesALoadedSourceAndUnloadingByEitherTagClearsBoth()
    {
        await injector.LoadJavaScriptFileAsync("a.js", tag: "first");
        await injector.LoadJavaScriptFileAsync("a.js", tag: "second");
        // The tag matches despite its different case; as an alias it resolves to a.js, and
        // unloading it clears the first tag as well.
        await injector.UnloadJavaScriptFileByTagAsync("SECOND", 0);
        // Both tags and the source are already untracked, so this unload and the next send
        // nothing.
        await injector.UnloadJavaScriptFileByTagAsync("first", 0);
        await injector.UnloadJavaScriptFileAsync("a.js", 0);

        await injector.LoadCSSFileAsync("a.css", tag: "first");
        await injector.LoadCSSFileAsync("a.css", tag: "second");
        await injector.UnloadCSSFileByTagAsync("second", 0);
        await injector.UnloadCSSFileByTagAsync("first", 0);
        await injector.UnloadCSSFileAsync("a.css", 0);

        // Unloading by any tag asks the browser to unload its source; the browser knows only the first tag.
        Assert.Equal(["import", "loadJavaScriptFile", "unloadJavaScriptFile(a.js)",
            "loadCSSFile", "unloadCSSFile(a.css)"], Names(keepArgumentsOfUnloads: true));
    }

    [Fact]
    public async Task UnloadingBySourceForgetsTheSourcesTags()
    {
        // A stale tag would unload by tag and drop the second, untagged load from tracking while it
        // stays in the page, so the last load would inject it a second time.
        await injector.LoadCSSFileAsync("a.css", tag: "t");
        await injector.UnloadCSSFileAsync("a.css", 0);
        await injector.LoadCSSFileAsync("a.css");
        // Tag t was forgotten when a.css was unloaded by source, so this sends nothing; a.css
        // stays tracked from the line above, so the next load sends nothing either, leaving three
        // CSS calls.
        await injector.UnloadCSSFileByTagAsync("t", 0);
        await injector.LoadCSSFileAsync("a.css");

        await injector.LoadJavaScriptFileAsync("a.js", tag: "t");
        await injector.UnloadJavaScriptFileAsync("a.js", 0);
        await injector.LoadJavaScriptFileAsync("a.js");
        await injector.UnloadJavaScriptFileByTagAsync("t", 0);
        await injector.LoadJavaScriptFileAsync("a.js");

        Assert.Equal(["import", "loadCSSFile", "unloadCSSFile", "loadCSSFile",
            "loadJavaScriptFile", "unloadJavaScriptFile", "loadJavaScriptFile"], Names());
    }

    [Fact]
    public async Task BlankSourcesAndNegativeDelaysAreRefusedBeforeAnyCall()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => injector.LoadJavaScriptFileAsync(" ").AsTask());
        await Assert.ThrowsAsync<ArgumentException>(() => injector.LoadCSSFileAsync("").AsTask());
        await Assert.ThrowsAsync<ArgumentException>(() => injector.LoadAssetFileAsync(" ").AsTask());
        await Assert.ThrowsAsync<ArgumentException>(() => injector.UnloadJavaScriptFileAsync(" ").AsTask());
        await Assert.ThrowsAsync<ArgumentException>(() => injector.UnloadCSSFileByTagAsync(" ").AsTask());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => injector.UnloadJavaScriptFileAsync("a.js", -1).AsTask());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => injector.UnloadJavaScriptFileByTagAsync("t", -1).AsTask());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => injector.UnloadCSSFileAsync("a.css", -1).AsTask());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => injector.UnloadCSSFileByTagAsync("t", -1).AsTask());

        // Not even the import was sent, so the arguments are validated before the module is
        // loaded.
        Assert.Empty(js.Calls);
    }

    [Fact]
    public async Task AFaultedImportIsTriedAgainOnTheNextCall()
    {
        // With 1, the post-decrement check fails the first import (1 > 0, leaving 0) and lets the
        // next succeed (0 > 0 is false).
        js.ImportFailures = 1;
        // The JSException reaches the caller, and because the faulted import is not kept, the next
        // call imports again before loading.
        await Assert.ThrowsAsync<JSException>(() => injector.LoadJavaScriptFileAsync("a.js").AsTask());
        Assert.True(await injector.LoadJavaScriptFileAsync("a.js"));

        Assert.Equal(["import", "import", "loadJavaScriptFile"], Names());
    }

    [Fact]
    public async Task AddDomFileInjectorOffTheBrowserGivesTheJSRuntimeInjectorAndTheScopeDisposesIt()
    {
        // The container does not dispose an instance it was handed, so Disposed below reflects the
        // injector disposing the module it imported, which is the recorder itself.
        await using ServiceProvider provider = new ServiceCollection()
            .AddSingleton<IJSRuntime>(js)
            .AddDomFileInjector()
            .BuildServiceProvider();
        AsyncServiceScope scope = provider.CreateAsyncScope();
        IDomFileInjector scoped = scope.ServiceProvider.GetRequiredService<IDomFileInjector>();
        // Tests do not run in a browser, so OperatingSystem.IsBrowser is false and the JSRuntime
        // variant is registered.
        Assert.IsType<DomFileInjectorJSRuntime>(scoped);
        // This load makes the injector import its module, which gives it something to dispose.
        Assert.True(await scoped.LoadCSSFileAsync("a.css"));

        await scope.DisposeAsync();

        Assert.True(js.Disposed);
        // After disposal a further load throws ObjectDisposedException instead of importing again.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => scoped.LoadCSSFileAsync("b.css").AsTask());
    }

    /// <summary>The names of the calls made, and the arguments of unloads when asked.</summary>
    private IEnumerable<string> Names(bool keepArgumentsOfUnloads = false)
        => js.Calls.Select(call => keepArgumentsOfUnloads && call.StartsWith("unload") ? call : call[..call.IndexOf('(')]);
}
