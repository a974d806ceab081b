/*
 * Holds one notice: whether it is a decision or a configuration change, its result, its target,
 * optional old and new values, and a message.
 */
namespace EvnoRio.WebLog;

public sealed class WebLogNotice
{
    public const string KindDecision = "Decision";
    public const string KindConfigChange = "ConfigChange";

    /// <summary>Decision/ConfigChange。</summary>
    public string Kind { get; init; } = KindDecision;
    public string Result { get; init; } = "OK";

    public string Target { get; init; } = "";

    public string? OldValue { get; init; }
    public string? NewValue { get; init; }

    public string Message { get; init; } = "";
}
