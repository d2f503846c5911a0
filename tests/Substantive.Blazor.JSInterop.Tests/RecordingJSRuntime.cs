using Microsoft.JSInterop;

namespace Substantive.Blazor.JSInterop.Tests;

/// <summary>
/// An IJSRuntime that is also the module it imports: it records every call as
/// <c>name(arg, ...)</c>, in order, and answers what the test sets.
/// </summary>
internal sealed class RecordingJSRuntime : IJSRuntime, IJSObjectReference
{
    public List<string> Calls { get; } = [];

    /// <summary>What a load function resolves to.</summary>
    public bool LoadResult { get; set; } = true;

    /// <summary>How many imports fail before one succeeds.</summary>
    public int ImportFailures { get; set; }

    public bool Disposed { get; private set; }

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        Calls.Add($"{identifier}({string.Join(", ", (args ?? []).Select(arg => arg ?? "null"))})");
        if (identifier == "import")
        {
            return ImportFailures-- > 0
                ? ValueTask.FromException<TValue>(new JSException("import failed"))
                : ValueTask.FromResult((TValue)(object)this);
        }
        return ValueTask.FromResult(identifier.StartsWith("load") ? (TValue)(object)LoadResult : default!);
    }

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}
