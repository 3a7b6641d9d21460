/*
 * Defines an exception that adds nothing beyond a message and an optional inner exception.
 */
namespace ZallaTix.Sdk.Exceptions;

public class CancellationOperationException : Exception
{
    public CancellationOperationException() : base()
    {
    }
    
    /// <summary>
    /// A call with no arguments binds to the parameterless constructor, because C# prefers an
    /// overload that needs no default arguments.
    /// </summary>
    public CancellationOperationException(string? message = null) : base(message)
    {
    }
    
    public CancellationOperationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
