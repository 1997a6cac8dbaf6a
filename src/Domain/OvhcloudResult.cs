using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// The outcome of asking OVHcloud for something that carries no value: a delete, or opening a
/// console connection. Success or a distinguished failure.
/// </summary>
/// <param name="Failure">Set only when the request was refused.</param>
public sealed record OvhcloudResult(OvhcloudFailure? Failure)
{
    /// <summary>The request was accepted.</summary>
    /// <returns>The successful result.</returns>
    public static OvhcloudResult Accept() => new(Failure: null);

    /// <summary>The request was refused in a known way.</summary>
    /// <param name="failure">Why.</param>
    /// <returns>The refused result.</returns>
    public static OvhcloudResult Fail(OvhcloudFailure failure) => new(failure);
}

/// <summary>
/// The outcome of asking OVHcloud for something it may refuse in a known way, and otherwise
/// answers with.
/// </summary>
/// <typeparam name="T">The answer.</typeparam>
public sealed class OvhcloudResult<T>
    where T : class
{
    /// <summary>
    /// This is null only for a refused result, so callers must test Failure before reading Value,
    /// which throws otherwise.
    /// </summary>
    private readonly T? _value;

    /// <summary>
    /// The constructor is private so results come only from Accept or Fail, leaving Failure null
    /// exactly when a value was given.
    /// </summary>
    private OvhcloudResult(T? value, OvhcloudFailure? failure)
        => (_value, Failure) = (value, failure);

    /// <summary>Set only when the request was refused.</summary>
    public OvhcloudFailure? Failure { get; }

    /// <summary>The answer, when the request was not refused.</summary>
    public T Value => _value
        ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>The request was accepted.</summary>
    /// <param name="value">The answer.</param>
    /// <returns>The successful result.</returns>
    public static OvhcloudResult<T> Accept(T value) => new(value, null);

    /// <summary>The request was refused in a known way.</summary>
    /// <param name="failure">Why.</param>
    /// <returns>The refused result.</returns>
    public static OvhcloudResult<T> Fail(OvhcloudFailure failure) => new(null, failure);
}
