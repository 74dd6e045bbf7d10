// A small replacement of the IronHive package, which no registry here serves.
using System.Net;

namespace IronHive.Abstractions.Exceptions
{
    /// <summary>A provider answered a request with a failing HTTP status.</summary>
    public class ProviderHttpException(string message, HttpStatusCode? statusCode = null, string? responseBody = null, Exception? inner = null)
        : Exception(message, inner)
    {
        public HttpStatusCode? StatusCode { get; } = statusCode;
        public string? ResponseBody { get; } = responseBody;
    }

    /// <summary>A provider's answer could not be read.</summary>
    public class ProviderResponseException(string message, Exception? inner = null) : Exception(message, inner);

    /// <summary>The request did not fit the model's context window.</summary>
    public class ContextOverflowException(string message, int? requestTokens = null, int? contextWindow = null, Exception? inner = null)
        : Exception(message, inner)
    {
        public int? RequestTokens { get; } = requestTokens;
        public int? ContextWindow { get; } = contextWindow;
    }
}

namespace IronHive.Abstractions.Http
{
    /// <summary>What kind of failure a provider call met.</summary>
    public enum ErrorClassification
    {
        Unknown,
        Transient,
        RateLimit,
        Authentication,
        ContextOverflow,
        RequestRejected,
        Timeout,
        Fatal,
    }

    /// <summary>Reads the failure class from an HTTP failure, when it recognises one.</summary>
    public interface IHttpFailureReader
    {
        ErrorClassification? Read(Exception exception);
    }

    /// <summary>Classifies by the HTTP status an exception carries.</summary>
    public sealed class HttpStatusFailureReader : IHttpFailureReader
    {
        public ErrorClassification? Read(Exception exception)
        {
            var status = exception switch
            {
                HttpRequestException { StatusCode: { } s } => s,
                Exceptions.ProviderHttpException { StatusCode: { } s } => s,
                System.ClientModel.ClientResultException { Status: > 0 } c => (HttpStatusCode)c.Status,
                _ => (HttpStatusCode?)null,
            };
            return status switch
            {
                null => null,
                HttpStatusCode.TooManyRequests => ErrorClassification.RateLimit,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ErrorClassification.Authentication,
                HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => ErrorClassification.Timeout,
                HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity => ErrorClassification.RequestRejected,
                >= HttpStatusCode.InternalServerError => ErrorClassification.Transient,
                _ => ErrorClassification.Fatal,
            };
        }
    }

    public interface IErrorClassifier
    {
        ErrorClassification Classify(Exception exception);
    }

    /// <summary>Asks each reader in turn, down the exception's inner chain; network and timeout failures are transient.</summary>
    public sealed class DefaultErrorClassifier(IEnumerable<IHttpFailureReader> readers) : IErrorClassifier
    {
        private readonly IHttpFailureReader[] _readers = readers.ToArray();

        public ErrorClassification Classify(Exception exception)
        {
            for (var current = exception; current is not null; current = current.InnerException)
            {
                if (current is Exceptions.ContextOverflowException)
                    return ErrorClassification.ContextOverflow;
                foreach (var reader in _readers)
                {
                    if (reader.Read(current) is { } found)
                        return found;
                }
                if (current is TimeoutException or TaskCanceledException)
                    return ErrorClassification.Timeout;
                if (current is HttpRequestException or IOException)
                    return ErrorClassification.Transient;
            }
            return ErrorClassification.Unknown;
        }
    }
}
