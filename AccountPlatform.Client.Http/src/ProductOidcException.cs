/*
 * Exception carrying a machine-readable Code alongside its human-readable message.
 */
namespace AccountPlatform.Client.Http;

public sealed class ProductOidcException : Exception
{
    public ProductOidcException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
