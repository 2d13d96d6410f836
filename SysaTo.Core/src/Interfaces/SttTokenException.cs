/*
 * A refused token mint or lease release: the HTTP status and the error code of the JSON body.
 */
namespace SysaTo.Core.Interfaces;

public class SttTokenException : Exception
{
    public int StatusCode { get; }
    public string? ErrorCode { get; }

    public SttTokenException(int statusCode, string? errorCode, string message) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}
