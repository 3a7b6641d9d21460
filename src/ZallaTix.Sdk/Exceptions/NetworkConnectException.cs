/*
 * Defines the network error that the retry pipelines in RetryPolicyExtension retry on, optionally
 * carrying a transaction id.
 */
namespace ZallaTix.Sdk.Exceptions;

public class NetworkConnectException : Exception
{
    /// <summary>
    /// Only the two constructors that take a transaction id set this property; it stays null after
    /// the others.
    /// </summary>
    public string? TransactionId { get; }

    public NetworkConnectException() : base()
    {
    }
    
    public NetworkConnectException(string message) : base(message)
    {
    }

    public NetworkConnectException(string message, string? transactionId) : base(message)
    {
        TransactionId = transactionId;
    }

    public NetworkConnectException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public NetworkConnectException(string message, string? transactionId, Exception innerException) : base(message, innerException)
    {
        TransactionId = transactionId;
    }
}
