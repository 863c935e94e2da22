/*
 * Toggle-key items for binding: each holds an observable IsOn flag and a ToggleCommand that passes
 * the item itself to a caller-supplied async send delegate. The command never flips IsOn, so
 * whoever handles send must set it.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

public sealed partial class DriveMacroKey : ObservableObject
{
	private readonly Func<DriveMacroKey, Task> send;
	[ObservableProperty]
	private bool _isOn;

	public DriveMacroKey(string role, string label, bool on, Func<DriveMacroKey, Task> send)
	{
		Role = role;
		// A null or whitespace label falls back to the role, so role "horn" with label " "
		// displays "horn".
		Label = string.IsNullOrWhiteSpace(label) ? role : label;
		_isOn = on;
		this.send = send;
		ToggleCommand = new AsyncRelayCommand(() => this.send(this));
	}

	public string Role { get; }
	public string Label { get; }
	public IAsyncRelayCommand ToggleCommand { get; }
}

public sealed partial class DriveFunctionKey : ObservableObject
{
	private readonly Func<DriveFunctionKey, Task> send;
	[ObservableProperty]
	private bool _isOn;

	public DriveFunctionKey(int number, Func<DriveFunctionKey, Task> send)
	{
		Number = number;
		this.send = send;
		ToggleCommand = new AsyncRelayCommand(() => this.send(this));
	}

	public int Number { get; }
	/// <summary>
	/// The invariant culture keeps the label fixed, e.g. number 3 gives "F3".
	/// </summary>
	public string Label => "F" + Number.ToString(CultureInfo.InvariantCulture);
	public IAsyncRelayCommand ToggleCommand { get; }
	/// <summary>
	/// Clears only the local flag; send is not called.
	/// </summary>
	public void Reset() => IsOn = false;
}
