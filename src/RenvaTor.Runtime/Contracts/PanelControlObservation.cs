/*
 * Describes one observed panel control as an immutable record and turns lamp text to and from a
 * canonical form. TryParseLamp lowercases the text, turns hyphens into spaces and collapses
 * repeated spaces. It then accepts off, on, flash or flashing, a bare colour, or a colour with
 * "flashing" before or after it. LampWord builds the display word back from the parsed parts, and
 * ValidLamp reuses the parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace RenvaTor.Runtime.Contracts;

public sealed record PanelControlObservation(
	Guid Id, string Name, string Kind, bool IsOn, bool HasOutput, string? OutputIssue = null)
{
	public const string OnOffSwitch = "OnOffSwitch", ToggleSwitch = "ToggleSwitch", PushButton = "PushButton", Indicator = "Indicator";

	public const string DispatchAction = "control", On = "On", Off = "Off", Press = "Press";
	public const string LampOn = "On", LampOff = "Off", LampFlash = "Flash";

	public static readonly IReadOnlyList<string> LampColours = ["red", "green", "yellow", "white", "lunar", "blue"];

	public string? Lamp { get; init; }
	public string? LampIssue { get; init; }
	public string? InputIssue { get; init; }
	public bool IsUnplaced { get; init; }

	public static bool ValidPosition(string position) => position is On or Off or Press;
	public static bool ValidKind(string kind) => kind is OnOffSwitch or ToggleSwitch or PushButton or Indicator;

	/// <summary>
	/// A null lamp counts as valid, so a control may have no lamp at all.
	/// </summary>
	public static bool ValidLamp(string? lamp) =>
		lamp is null || TryParseLamp(lamp, out _, out _, out _);

	public static bool TryParseLamp(string? word, out bool lit, out string? colour, out bool flash)
	{
		lit = false; colour = null; flash = false;
		if (word is null) return false;
		// For example, " Flashing-RED " becomes "flashing red" before matching.
		var text = string.Join(' ',
			word.Trim().ToLowerInvariant().Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
		switch (text)
		{
			case "off": return true;
			case "on": lit = true; return true;
			case "flash" or "flashing": lit = true; flash = true; return true;
		}
		if (LampColours.Contains(text)) { lit = true; colour = text; return true; }
		// Both "flashing red" and "red flashing" yield colour red with flash set, while an
		// unlisted colour returns false.
		string? paint = text.StartsWith("flashing ", StringComparison.Ordinal) ? text["flashing ".Length..]
			: text.EndsWith(" flashing", StringComparison.Ordinal) ? text[..^" flashing".Length] : null;
		if (paint is null || !LampColours.Contains(paint)) return false;
		lit = true; colour = paint; flash = true;
		return true;
	}

	/// <summary>
	/// For example, lit with "BLUE" gives "Blue", with flash it gives "Flashing blue", and unlit
	/// always gives "Off".
	/// </summary>
	public static string LampWord(bool lit, string? colour, bool flash) =>
		lit
			? colour is null
				? (flash ? LampFlash : LampOn)
				: flash ? "Flashing " + colour.ToLowerInvariant()
				: char.ToUpperInvariant(colour[0]) + colour[1..].ToLowerInvariant()
			: LampOff;
}
