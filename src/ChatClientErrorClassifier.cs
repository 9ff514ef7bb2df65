/*
 * Decides whether a chat failure means every later request will fail as well. IsConfigurationError
 * walks from the exception through its inner exceptions, and the first one that yields an HTTP
 * status decides the answer; a status-less HttpRequestException wrapping a SocketException also
 * counts. Status readers are built by reflection once per exception type and cached in a
 * ConcurrentDictionary, so parallel callers share them.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.AI;

/// <summary>
/// Author-fixable failures are reported once instead of once per work item, and stop the run
/// rather than burning the retry policy on every item. Everything else is left to the retries and
/// the disable threshold, which exist for quota limits and server errors that recover or hit a cap.
/// </summary>
/// <remarks>
/// The status is read by property name rather than by referencing a provider SDK, so one
/// classifier serves every backing service. Ollama raises HttpRequestException with no status at
/// all when the server is not running, which is equally author-fixable and is matched on its
/// inner SocketException.
/// </remarks>
public static class ChatClientErrorClassifier
{
    public static bool IsConfigurationError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Outermost first: an exception reporting 500 that wraps an HttpRequestException with 401
        // gives false, because the 500 decides before the inner one is reached.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException { StatusCode: null } && current.InnerException is System.Net.Sockets.SocketException)
            {
                return true;
            }

            var status = GetHttpStatus(current);
            if (status is null)
            {
                continue;
            }

            // 400 to 404 cover bad request, unauthorized, payment required, forbidden and not
            // found; any other status, such as 500 or 503, gives false.
            return status switch
            {
                >= 400 and <= 404 => true,
                429 => IsOutOfCredit(current.Message),
                _ => false,
            };
        }

        // No status anywhere in the chain gives false.
        return false;
    }

    // The only 429 that means every request will fail. A rate limit clears within a minute.
    // Checked by message because neither the status nor the headers tell the two apart, and
    // matching the message needs no provider SDK here.
    private static bool IsOutOfCredit(string message)
        => message.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase)
        || message.Contains("credit balance", StringComparison.OrdinalIgnoreCase)
        || message.Contains("billing", StringComparison.OrdinalIgnoreCase);

    // HttpRequestException carries the status directly; other exceptions expose it as a
    // property, which is read by reflection.
    private static int? GetHttpStatus(Exception exception)
        => _readers.GetOrAdd(exception.GetType(), BuildReader)(exception);

    // Cached per type, because reflecting on every exception would be called for every item.
    private static readonly ConcurrentDictionary<Type, Func<Exception, int?>> _readers = new();

    private static Func<Exception, int?> BuildReader(Type type)
    {
        if (typeof(HttpRequestException).IsAssignableFrom(type))
        {
            return e => ((HttpRequestException)e).StatusCode is { } code ? (int)code : null;
        }

        // Provider SDK exceptions name the property StatusCode or Status; only a parameterless
        // one of type HttpStatusCode or int is read.
        foreach (var name in new[] { "StatusCode", "Status" })
        {
            // StatusCode is tried before Status, and the first public, non-indexed instance
            // property of a usable type wins.
            if (type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public) is not { } property
                || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            // Unwrapping Nullable lets int? and HttpStatusCode? properties qualify too.
            var value = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != typeof(System.Net.HttpStatusCode) && value != typeof(int))
            {
                continue;
            }

            // A null value reads as no status; an HttpStatusCode value converts to its numeric
            // code, so NotFound becomes 404.
            return e => property.GetValue(e) is { } raw ? Convert.ToInt32(raw) : null;
        }

        // A type with no usable property always reads null, so the walk moves on to its inner
        // exception.
        return _ => null;
    }
}
