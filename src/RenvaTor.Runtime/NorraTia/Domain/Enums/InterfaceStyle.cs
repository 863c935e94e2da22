/*
 * Names the interface looks and the terminal phosphor colours, each pinned to a fixed number.
 */
namespace NorraTia.Domain.Enums;

public enum InterfaceStyle
{
    Modern = 0,

    Terminal = 1,

    Victorian = 2
}

public enum TerminalPhosphorColor
{
    Green = 0,

    Amber = 1,

    White = 2
}
