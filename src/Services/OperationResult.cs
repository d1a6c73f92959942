/*
 * Defines two result shapes for service calls: a success flag with a message, and a generic one
 * that also carries a value. Fail leaves Succeeded false, and in the generic shape Value stays at
 * its default.
 */
namespace Galrenia.Core.Services;

public sealed class OperationResult
{
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;

    public static OperationResult Ok(string message) => new() { Succeeded = true, Message = message };

    public static OperationResult Fail(string message) => new() { Message = message };
}

public sealed class OperationResult<T>
{
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;
    public T? Value { get; set; }

    /// <summary>
    /// Only Ok sets Value, so callers read Value after checking Succeeded.
    /// </summary>
    public static OperationResult<T> Ok(T value, string message) => new() { Succeeded = true, Value = value, Message = message };

    public static OperationResult<T> Fail(string message) => new() { Message = message };
}
