namespace NorraTia.App.ViewModels;

/// <summary>How a block properties field is edited and how its text is read back into the configuration.</summary>
public enum BlockPropertiesFieldKind
{
    Text,
    Integer,
    Number,
    Boolean,
    Choice,
    Guid,
}
