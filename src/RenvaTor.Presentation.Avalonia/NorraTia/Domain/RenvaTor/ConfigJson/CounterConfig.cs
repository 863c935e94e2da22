/*
 * Holds a counter's integer settings as mutable properties; the minimum, maximum and reset values
 * are nullable, so each can stay unset.
 */
namespace NorraTia.Domain.RenvaTor.ConfigJson;

public class CounterConfig
{
    public int StartValue { get; set; }
    public int CurrentValue { get; set; }
    public int SwitchOnValue { get; set; }
    public int SwitchOffValue { get; set; }
    public int SymbolIndex { get; set; }
    public int? MinValue { get; set; }
    public int? MaxValue { get; set; }
    public int? ResetValue { get; set; }
}
