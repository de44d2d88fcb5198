namespace Core.Application.One;

/// <summary>One refused or failed a call: its HTTP status, and whether trying again later may help.</summary>
public sealed class OneIntegrationException : Exception
{
    public OneIntegrationException(string message, int statusCode, bool retryRecommended, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        RetryRecommended = retryRecommended;
    }

    public int StatusCode { get; }

    public bool RetryRecommended { get; }
}
