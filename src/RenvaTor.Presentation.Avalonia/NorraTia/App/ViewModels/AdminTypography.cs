using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.Domain.Enums;

namespace NorraTia.App.ViewModels
{
    /// <summary>One row in an authority chooser.</summary>
    public sealed partial class AuthorityChoice : ObservableObject
    {
        /// <summary>
        /// The generator turns this field into an IsSelected property that raises change
        /// notifications for the chooser row.
        /// </summary>
        [ObservableProperty] private bool _isSelected;

        public AuthorityChoice(Domain.Enums.RenvaTor.AuthorityLevel authority, string name, string blurb)
        {
            Authority = authority;
            Name = name;
            Blurb = blurb;
        }

        public Domain.Enums.RenvaTor.AuthorityLevel Authority { get; }
        public string Name { get; }
        public string Blurb { get; }
    }

    public sealed record EraOption(Domain.Enums.RailroadEra Era, string Label)
    {
        /// <summary>
        /// EarlySteam and LateSteam get spaced steam wording, other eras use the enum name, and the year range is
        /// appended in parentheses with an en dash separator.
        /// </summary>
        public static EraOption For(Domain.Enums.RailroadEra era) => new(
            era,
            (era switch
            {
                Domain.Enums.RailroadEra.EarlySteam => "Early Steam",
                Domain.Enums.RailroadEra.LateSteam => "Late Steam",
                _ => era.ToString(),
            }) + " (" + era.GetYearRangeLabel("–") + ")");
    }
}
