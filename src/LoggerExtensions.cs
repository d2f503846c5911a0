/*
 * Wraps ILogger with a helper that tags entries with an operation name and Guid, plus six
 * level-specific methods whose bodies the logging source generator writes from their attributes.
 * Each level passes the caller's text through one placeholder under a fixed event ID.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Substantive.Blazor.JSInterop;

/// <summary>
/// Internal logging extensions for ILogger providing consistent log formatting and operation scoping.
/// </summary>
[ExcludeFromCodeCoverage]
internal static partial class LoggerExtensions
{
    /// <summary>
    /// Built once and cached so every scope reuses the parsed template; the type arguments fill
    /// OperationName then OperationId.
    /// </summary>
    private static readonly Func<ILogger, string, Guid, IDisposable> OperationLogScope =
        LoggerMessage.DefineScope<string, Guid>("OperationName: {OperationName}, OperationId: {OperationId}");

    /// <summary>
    /// Dispose the returned scope, usually with using, so later entries stop carrying these
    /// properties.
    /// </summary>
    public static IDisposable BeginOperationScope(this ILogger logger, string operationName, Guid operationId)
        => OperationLogScope.Invoke(logger, operationName, operationId);

    /// <summary>
    /// Event IDs step by 10,000 per level; SkipEnabledCheck false makes the generated body return
    /// early when the level is disabled.
    /// </summary>
    [LoggerMessage(EventId = 10_000, EventName = "GenericTraceLog", Level = LogLevel.Trace, Message = "{message}", SkipEnabledCheck = false)]
    public static partial void LogTrace(this ILogger logger, string message, Exception? exception = null);

    [LoggerMessage(EventId = 20_000, EventName = "GenericDebugLog", Level = LogLevel.Debug, Message = "{message}", SkipEnabledCheck = false)]
    public static partial void LogDebug(this ILogger logger, string message, Exception? exception = null);

    [LoggerMessage(EventId = 30_000, EventName = "GenericInformationLog", Level = LogLevel.Information, Message = "{message}", SkipEnabledCheck = false)]
    public static partial void LogInfo(this ILogger logger, string message, Exception? exception = null);

    [LoggerMessage(EventId = 40_000, EventName = "GenericWarningLog", Level = LogLevel.Warning, Message = "{message}", SkipEnabledCheck = false)]
    public static partial void LogWarning(this ILogger logger, string message, Exception? exception = null);

    [LoggerMessage(EventId = 50_000, EventName = "GenericErrorLog", Level = LogLevel.Error, Message = "{message}", SkipEnabledCheck = false)]
    public static partial void LogError(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// Critical alone skips the enabled check, so calls always reach the logger.
    /// </summary>
    [LoggerMessage(EventId = 60_000, EventName = "GenericCriticalLog", Level = LogLevel.Critical, Message = "{message}", SkipEnabledCheck = true)]
    public static partial void LogCritical(this ILogger logger, Exception exception, string message = "");
}
