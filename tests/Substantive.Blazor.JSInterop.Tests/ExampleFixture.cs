/*
 * Shared setup for the browser tests. It picks a free loopback port, runs the example project on
 * that port with dotnet run from the solution root, and waits until the site answers HTTP; only
 * then does it launch headless Chromium through Playwright. BaseUrl and Browser are set only once
 * InitializeAsync returns. DisposeAsync closes the browser before disposing Playwright, then kills
 * the server's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Playwright;

namespace Substantive.Blazor.JSInterop.Tests;

/// <summary>
/// Starts the example with the README's command on a free loopback port, and Debian's Chromium
/// through Playwright; both stop when the tests end.
/// </summary>
public sealed class ExampleFixture : IAsyncLifetime
{
    /// <summary>
    /// Collects the server's stdout and stderr; the redirect events fire on other threads, so every
    /// access takes this lock.
    /// </summary>
    private readonly StringBuilder serverOutput = new();
    private Process? server;
    private IPlaywright? playwright;

    public string BaseUrl { get; private set; } = "";

    public IBrowser Browser { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS choose a free port, and stopping the listener releases it
        // so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        string root = AppContext.BaseDirectory;
        // Climbs from the test output directory to the folder holding the solution file, so that
        // the relative project path resolves; passing the filesystem root throws.
        while (!File.Exists(Path.Combine(root, "Substantive.Blazor.JSInterop.slnx")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("No solution above the tests.");
        }

        server = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", ["run", "--project", "example", "--urls", BaseUrl])
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        server.OutputDataReceived += (_, e) => { lock (serverOutput) serverOutput.AppendLine(e.Data); };
        server.ErrorDataReceived += (_, e) => { lock (serverOutput) serverOutput.AppendLine(e.Data); };
        server.Start();
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        using var http = new HttpClient();
        DateTime deadline = DateTime.UtcNow.AddMinutes(5);
        // Polls every half second until the root URL returns a success status; a refused
        // connection throws HttpRequestException and is retried, while an exited server or a
        // five-minute wait fails with the captured output.
        while (true)
        {
            if (server.HasExited || DateTime.UtcNow > deadline)
            {
                lock (serverOutput) throw new InvalidOperationException("The example did not start:\n" + serverOutput);
            }
            try
            {
                if ((await http.GetAsync(BaseUrl)).IsSuccessStatusCode) break;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }

        playwright = await Playwright.CreateAsync();
        Browser = await playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync"],
        });
    }

    public async Task DisposeAsync()
    {
        // Browser is still null if InitializeAsync failed before launching it.
        if (Browser is not null) await Browser.CloseAsync();
        playwright?.Dispose();
        if (server is { HasExited: false })
        {
            // Kills the whole tree so that any process dotnet run started stops too.
            server.Kill(entireProcessTree: true);
            await server.WaitForExitAsync();
        }
        server?.Dispose();
    }
}
