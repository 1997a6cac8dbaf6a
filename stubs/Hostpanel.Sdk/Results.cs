// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the result that carries a value.
using System.Collections;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The answer to an operation that yields a value, or why it did not.</summary>
public sealed record ValueResult<T, TReason>(PanelOperationOutcome Outcome, T? Value, TReason? Reason)
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, default, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, default, reason);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, default, null);

    /// <summary>Prints a list value's items rather than the list's type.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Outcome = ").Append(Outcome).Append(", Value = ");
        if (Value is IEnumerable items and not string)
        {
            builder.Append('[').AppendJoin(", ", items.Cast<object>()).Append(']');
        }
        else
        {
            builder.Append(Value);
        }

        builder.Append(", Reason = ").Append(Reason);
        return true;
    }
}
