namespace Rennedex.PowerTools.Ai.Abstractions;

/// <summary>
/// Why an AI call failed.
/// </summary>
public enum AiErrorKind
{
    None,
    InvalidKey,
    RateLimited,
    Refused,
    Network,
    Unknown
}

/// <summary>
/// Outcome of an AI call: a value on success, otherwise an error kind and message.
/// </summary>
public sealed class AiResult<T>
{
    private AiResult(bool isSuccess, T? value, AiErrorKind errorKind, string? message)
    {
        IsSuccess = isSuccess;
        Value = value;
        ErrorKind = errorKind;
        Message = message;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public AiErrorKind ErrorKind { get; }
    public string? Message { get; }

    public static AiResult<T> Success(T value) => new(true, value, AiErrorKind.None, null);

    public static AiResult<T> Failure(AiErrorKind kind, string message) => new(false, default, kind, message);
}
