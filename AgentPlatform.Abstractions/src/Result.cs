using System.Diagnostics.CodeAnalysis;

namespace AgentPlatform.Abstractions;

/// <summary>A machine-readable code with a human-readable message.</summary>
public sealed record Error(string Code, string Message);

/// <summary>The outcome of an operation that returns no value: success, or an <see cref="Error"/>.</summary>
public sealed class Result
{
    private Result(Error? error) => Error = error;

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    public Error? Error { get; }

    public static Result Success() => new(null);

    public static Result Failure(string code, string message) => new(new Error(code, message));
}

/// <summary>A value on success, an <see cref="Error"/> on failure.</summary>
public sealed class Result<T>
{
    private Result(T? value, Error? error)
    {
        Value = value;
        Error = error;
    }

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    public T? Value { get; }

    public Error? Error { get; }

    public static Result<T> Success(T value) => new(value, null);

    public static Result<T> Failure(string code, string message) => new(default, new Error(code, message));

    public static Result<T> Failure(Error error) => new(default, error);
}
