/*
 * Browser tests that fill the example page's #source and #tag fields, click its buttons in
 * Chromium, and then check the result line and the DOM. All tests share one running example
 * through ExampleFixture, but each opens its own page, so injected files and tracking do not carry
 * between tests. ClickAsync waits for the result's data-runs attribute to change, so each returned
 * line belongs to that click even when it repeats the previous text. The result reads True or
 * False after a load, Done after an unload, or an exception message on invalid input.
 */
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace Substantive.Blazor.JSInterop.Tests;

/// <summary>
/// Drives the example page, which runs the jobs through DomFileInjectorJSHost, in Chromium and
/// reads the page's DOM.
/// </summary>
public class ExamplePageTests(ExampleFixture example) : IClassFixture<ExampleFixture>
{
    private const string Script = "sample/sample.js";
    private const string Stylesheet = "sample/sample.css";
    /// <summary>
    /// The body's background color once the sample stylesheet applies, written in the rgb() form
    /// computed styles report.
    /// </summary>
    private const string Yellow = "rgb(255, 255, 0)";

    [Fact]
    public async Task LoadingAScriptInjectsAndRunsItOnce()
    {
        IPage page = await OpenAsync();

        // The tag t appears as the data-dynamic-file-tag attribute; each run of the sample script
        // adds one .sample-script-mark element, as the count of 2 in a later test shows.
        Assert.Equal("True", await ClickAsync(page, "load-js", Script, "t"));
        ILocator script = page.Locator($"script[src='{Script}']");
        await Expect(script).ToHaveCountAsync(1);
        await Expect(script).ToHaveAttributeAsync("type", "text/javascript");
        await Expect(script).ToHaveAttributeAsync("data-dynamic-file-tag", "t");
        await Expect(page.Locator(".sample-script-mark")).ToHaveCountAsync(1);

        // The upper-case source matches the tracked one, so the result is True with nothing
        // injected; the mark count staying at 1 shows the script did not run again.
        Assert.Equal("True", await ClickAsync(page, "load-js", Script.ToUpperInvariant()));
        await Expect(page.Locator("script[src*='ample']")).ToHaveCountAsync(1);
        await Expect(page.Locator(".sample-script-mark")).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task UnloadingAScriptBySourceRemovesIt()
    {
        IPage page = await OpenAsync();
        await ClickAsync(page, "load-js", Script);

        Assert.Equal("Done", await ClickAsync(page, "unload-js", Script));
        await Expect(page.Locator($"script[src='{Script}']")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task UnloadingAScriptByTagRemovesItAndForgetsIt()
    {
        IPage page = await OpenAsync();
        await ClickAsync(page, "load-js", Script, "t");
        // A second tag names the loaded script, and unloading by it removes the script too.
        await ClickAsync(page, "load-js", Script, "alias");

        // Only the first tag is written into the page, yet unloading by the alias still works
        // because the alias resolves to the source.
        Assert.Equal("Done", await ClickAsync(page, "unload-js-tag", Script, "alias"));
        await Expect(page.Locator($"script[src='{Script}']")).ToHaveCountAsync(0);

        // Forgotten, so loading it again injects and runs it again.
        Assert.Equal("True", await ClickAsync(page, "load-js", Script));
        await Expect(page.Locator($"script[src='{Script}']")).ToHaveCountAsync(1);
        // Removing the first script element leaves the mark its run added, so the second run
        // brings the count to 2.
        await Expect(page.Locator(".sample-script-mark")).ToHaveCountAsync(2);
    }

    [Fact]
    public async Task LoadingAStylesheetAppliesItsRules()
    {
        IPage page = await OpenAsync();

        Assert.Equal("True", await ClickAsync(page, "load-css", Stylesheet));
        await Expect(page.Locator($"link[rel='stylesheet'][href='{Stylesheet}']")).ToHaveCountAsync(1);
        await Expect(page.Locator("body")).ToHaveCSSAsync("background-color", Yellow);
    }

    [Fact]
    public async Task UnloadingAStylesheetBySourceRemovesItsRules()
    {
        IPage page = await OpenAsync();
        await ClickAsync(page, "load-css", Stylesheet);

        Assert.Equal("Done", await ClickAsync(page, "unload-css", Stylesheet));
        await Expect(page.Locator($"link[href='{Stylesheet}']")).ToHaveCountAsync(0);
        // Removing the link element drops its rules, so the body's background is no longer yellow.
        await Expect(page.Locator("body")).Not.ToHaveCSSAsync("background-color", Yellow);
    }

    [Fact]
    public async Task UnloadingAStylesheetByTagRemovesItsRules()
    {
        IPage page = await OpenAsync();
        await ClickAsync(page, "load-css", Stylesheet, "t");
        await ClickAsync(page, "load-css", Stylesheet, "alias");

        Assert.Equal("Done", await ClickAsync(page, "unload-css-tag", Stylesheet, "alias"));
        await Expect(page.Locator($"link[href='{Stylesheet}']")).ToHaveCountAsync(0);
        await Expect(page.Locator("body")).Not.ToHaveCSSAsync("background-color", Yellow);
    }

    [Fact]
    public async Task PreloadingAnAssetFetchesIt()
    {
        IPage page = await OpenAsync();

        Assert.Equal("True", await ClickAsync(page, "load-asset", "sample/asset.txt"));
        await Expect(page.Locator("link[rel='preload'][href='sample/asset.txt']")).ToHaveCountAsync(1);
        // Resource timing entries are named by absolute URL, so the relative path is resolved
        // against the page's base URI before the lookup.
        Assert.True(await page.EvaluateAsync<bool>(
            "performance.getEntriesByName(new URL('sample/asset.txt', document.baseURI).href).length > 0"));
    }

    [Fact]
    public async Task AMissingFileGivesFalseAndLeavesNothingInThePage()
    {
        IPage page = await OpenAsync();

        Assert.Equal("False", await ClickAsync(page, "load-js", "missing.js"));
        Assert.Equal("False", await ClickAsync(page, "load-css", "missing.css"));
        Assert.Equal("False", await ClickAsync(page, "load-asset", "missing.txt"));
        // Matches any element whose src or href starts with missing, so a count of 0 means failed
        // loads leave no element behind.
        await Expect(page.Locator("[src^='missing'], [href^='missing']")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task AnEmptySourceShowsTheArgumentExceptionsMessage()
    {
        IPage page = await OpenAsync();

        // ArgumentException messages end with the parameter name in this form, which shows the
        // empty scriptSrc was rejected and its message passed to the page.
        Assert.EndsWith("(Parameter 'scriptSrc')", await ClickAsync(page, "load-js", ""));
    }

    private async Task<IPage> OpenAsync()
    {
        IPage page = await example.Browser.NewPageAsync();
        await page.GotoAsync(example.BaseUrl);
        // #source appears only after the WebAssembly app has started and rendered, which can be
        // slow on first load, hence the 60 second wait.
        await page.Locator("#source").WaitForAsync(new() { Timeout = 60_000 });
        return page;
    }

    /// <summary>Fills in the fields, clicks the button and returns the new result line.</summary>
    private static async Task<string> ClickAsync(IPage page, string button, string source, string tag = "")
    {
        await page.FillAsync("#source", source);
        await page.FillAsync("#tag", tag);
        ILocator result = page.Locator("#result");
        // Reads the run counter before clicking; a missing attribute reads as empty. Waiting below
        // for the counter to change ties the returned text to this click.
        string runs = await result.GetAttributeAsync("data-runs") ?? "";
        await page.ClickAsync("#" + button);
        await Expect(result).Not.ToHaveAttributeAsync("data-runs", runs);
        return await result.InnerTextAsync();
    }
}
