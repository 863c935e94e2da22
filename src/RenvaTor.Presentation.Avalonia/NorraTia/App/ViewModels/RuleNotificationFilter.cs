namespace NorraTia.App.ViewModels;

/// <summary>
/// One way of narrowing the notification stream to the rule that matters right now: its
/// <paramref name="Key"/> is the rule the filter names, and its
/// <paramref name="Label"/> is the plain words the operator sees.
/// </summary>
public sealed record RuleNotificationFilter(string Key, string Label);
