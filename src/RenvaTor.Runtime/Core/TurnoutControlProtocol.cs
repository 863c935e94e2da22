namespace RenvaTor.Runtime.Core;

/// <summary>The turnout control protocols a symbolic turnout input can name.</summary>
internal static class TurnoutControlProtocol
{
    /// <summary>RCN-213 accessory commands carried over an NCE command station.</summary>
    internal const string Rcn213OverNce = "RCN213_NCE";
}
