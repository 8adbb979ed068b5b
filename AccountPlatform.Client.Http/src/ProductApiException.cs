using System.Net;

namespace AccountPlatform.Client.Http;

/// <summary>
/// An error reply of the product API: its machine-readable code, the HTTP status and the server's
/// request id, when it sent one.
/// </summary>
public sealed class ProductApiException : Exception
{
    public ProductApiException(string code, string message, HttpStatusCode statusCode, string? requestId) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
        RequestId = requestId;
    }

    public string Code { get; }

    public HttpStatusCode StatusCode { get; }

    public string? RequestId { get; }
}
