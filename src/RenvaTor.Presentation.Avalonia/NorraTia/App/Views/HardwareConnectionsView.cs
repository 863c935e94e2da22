/*
 * Builds the editor for one hardware connection entirely in code. It is a card of inputs whose
 * values and visibility come from string-path bindings against the inherited data context,
 * followed by a row that shows the bound Message. The card's enabled state follows
 * HasSelectedConfiguration, and each driver-specific block appears only while its own flag
 * property is true, so one tree serves every driver type. Controls that need to be found by name
 * go through Register, which adds them to the caller's name scope and returns them, so the call
 * can sit inline in the initializer. Build must therefore be given the scope that later name
 * lookups will search.
 */
namespace NorraTia.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using NorraTia.App.ViewModels;

public sealed partial class HardwareConnectionsView : UserControl
{
	private partial class ConnectionEditorTemplate
	{
		/// <summary>
		/// Returns a new control tree on every call, so each caller gets its own controls and its
		/// own registrations in nameScope. Every binding path here is a plain string resolved at
		/// run time against whatever DataContext the tree inherits. Renaming a view-model property
		/// does not fail the build; the binding simply stops showing or writing values. The indexer
		/// syntax [!Property] = new Binding(...) attaches a binding, while [Property] = value sets
		/// a value directly.
		/// </summary>
		public static Control Build(INameScope nameScope)
		{
			// The root holds two children 14 units apart: the editing card and the message row.
			// The message row sits outside the card, so its text stays enabled and readable even
			// while the card is disabled because nothing is selected.
			return new StackPanel
			{
				Spacing = 14,
				Children = {
					new Border {
						// Binding IsEnabled on the card disables every input inside it when
						// HasSelectedConfiguration is false, because a disabled parent makes its
						// descendants effectively disabled. One binding therefore guards all edits
						// against a missing SelectedConfiguration. The two-way bindings below
						// write through SelectedConfiguration.* or through view-model properties.
						Classes = { "card" },
						[!InputElement.IsEnabledProperty] = new Binding("HasSelectedConfiguration"),
						Child = new StackPanel {
							Spacing = 10,
							Children = {
								new TextBlock { Text = "THIS CONNECTION", Classes = { "caption" } },
								new Grid {
									ColumnDefinitions = new ColumnDefinitions("*,*"),
									ColumnSpacing = 12,
									Children = {
										new StackPanel {
											// The "*,*" grid splits the row into two equal
											// columns: name in column 0 and driver in column 1.
											// The driver ComboBox lists AvailableDrivers and
											// writes the pick back to SelectedDriver. The endpoint
											// hint further down reads
											// SelectedDriver.EndpointLabel, so it changes with
											// that pick. The DCC-EX transport line, the encoder
											// block, the JMRI block and the later driver blocks
											// each show only while their own bound flag is true.
											// Encoder addresses and the JMRI prefix are bound as
											// text, and the boxes cap their length at 200 and 8
											// characters.
											[Grid.ColumnProperty] = 0,
											Children = {
												new TextBlock { Text = "Connection name", Classes = { "label" } },
												Register(nameScope, new TextBox {
													Name = "HardwareConnectionName",
													Classes = { "input" },
													[!TextBox.TextProperty] = new Binding(
														"SelectedConfiguration.Name",
														BindingMode.TwoWay),
													MaxLength = 200,
													PlaceholderText = "Yard command station",
												}),
											},
										},
										new StackPanel {
											[Grid.ColumnProperty] = 1,
											Children = {
												new TextBlock { Text = "Configuration type", Classes = { "label" } },
												Register(nameScope, new ComboBox {
													Name = "HardwareConnectionDriver",
													Classes = { "input" },
													[!ItemsControl.ItemsSourceProperty] = new Binding("AvailableDrivers"),
													[!SelectingItemsControl.SelectedItemProperty] = new Binding(
														"SelectedDriver",
														BindingMode.TwoWay),
													PlaceholderText = "Choose a driver type",
													ItemTemplate = new FuncDataTemplate<HardwareDriverChoice>(
														(_, scope) => BuildDriverChoiceItem(scope)),
												}),
											},
										},
									},
								},
								new StackPanel {
									Children = {
										new TextBlock { Text = "Endpoint", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareConnectionEndpoint",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"SelectedConfiguration.Endpoint",
												BindingMode.TwoWay),
											MaxLength = 500,
											PlaceholderText = "Enter the actual device or network endpoint",
										}),
										new TextBlock {
											[!TextBlock.TextProperty] = new Binding("SelectedDriver.EndpointLabel"),
											Classes = { "hint" },
											Margin = new Thickness(0, 3, 0, 0),
										},
									},
								},
								Register(nameScope, new TextBlock {
									Name = "HardwareConnectionDccExTransport",
									[!TextBlock.TextProperty] = new Binding("DccExTransportText"),
									[!Visual.IsVisibleProperty] = new Binding("EndpointIsDccEx"),
									Classes = { "hint" },
									TextWrapping = TextWrapping.Wrap,
									Margin = new Thickness(0, 3, 0, 0),
								}),
								new StackPanel {
									[!Visual.IsVisibleProperty] = new Binding("HasFeedbackEncoderAddresses"),
									Children = {
										new TextBlock { Text = "Feedback encoder addresses", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareConnectionFeedbackEncoders",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"FeedbackEncoderAddressesText",
												BindingMode.TwoWay),
											MaxLength = 200,
											PlaceholderText = "0, 1, 2",
										}),
										new TextBlock {
											Text = "The address of every feedback encoder on this XpressNet bus, separated by commas, each between 0 and 255. Leave it empty if there are none: this connection then sends no feedback requests and reports no block occupancy. Each encoder carries eight inputs and both of its halves are asked, so a train's block is known before it moves.",
											Classes = { "hint" },
											Margin = new Thickness(0, 3, 0, 0),
											TextWrapping = TextWrapping.Wrap,
										},
									},
								},
								new StackPanel {
									[!Visual.IsVisibleProperty] = new Binding("EndpointIsJmriLanguageServer"),
									Children = {
										new TextBlock { Text = "JMRI connection prefix", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareConnectionJmriPrefix",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"JmriConnectionPrefix",
												BindingMode.TwoWay),
											MaxLength = 8,
											PlaceholderText = "L",
										}),
										new TextBlock {
											Text = "Which of JMRI's connections this row's sensors and turnouts belong to, as its system prefix: L for the first LocoNet, N for NCE, L2 for a second LocoNet, I for JMRI's internal table. Read it from the System Prefix column of JMRI's Connections table. Leave it empty to follow whichever connection JMRI calls its default, which this row asks the server for rather than guessing. Objects belonging to any other connection are counted on the row and addressed here for nobody.",
											Classes = { "hint" },
											Margin = new Thickness(0, 3, 0, 0),
											TextWrapping = TextWrapping.Wrap,
										},
									},
								},
								new StackPanel {
									[!Visual.IsVisibleProperty] = new Binding("EndpointIsHsi88"),
									Spacing = 6,
									Children = {
										new TextBlock {
											// In this HSI-88 block, each chain count is a TextBox
											// bound two-way to a string property (Hsi88LeftText,
											// Hsi88MiddleText, Hsi88RightText). MaxLength 2 is the
											// only limit the view itself places on each box. The
											// hint states the 9600 baud setting and the 31-module
											// total, but no control here enforces them.
											Text = "HSI-88 feedback chains",
											Classes = { "label" },
										},
										new TextBlock {
											Text = "Serial HSI-88 at 9600 baud. Enter the number of 16-input modules on each chain, at most 31 in total. RTS/CTS and DTR are configured automatically. HSI-88-USB uses a different interface and is not supported by this serial driver.",
											Classes = { "hint" },
											TextWrapping = TextWrapping.Wrap,
										},
										new TextBlock { Text = "Left chain modules", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareHsi88Left",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"Hsi88LeftText",
												BindingMode.TwoWay),
											MaxLength = 2,
										}),
										new TextBlock { Text = "Middle chain modules", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareHsi88Middle",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"Hsi88MiddleText",
												BindingMode.TwoWay),
											MaxLength = 2,
										}),
										new TextBlock { Text = "Right chain modules", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareHsi88Right",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"Hsi88RightText",
												BindingMode.TwoWay),
											MaxLength = 2,
										}),
									},
								},
								new StackPanel {
									[!Visual.IsVisibleProperty] = new Binding("EndpointIsMarklinCentralStation"),
									Spacing = 12,
									Children = {
										new StackPanel {
											// The Central Station block stacks three groups 12
											// units apart: protocol, S88 module count and switch
											// time. The protocol ComboBox takes its items from
											// MarklinProtocols and writes the choice back to
											// MarklinProtocol. The contact numbering in the hint
											// works out as (module − 1) × 16 + port, so module 2
											// port 1 gives 1 × 16 + 1 = 17. MaxLength 4 on the
											// module and switch-time boxes admits up to "2000",
											// the top of the stated 10–2000 ms range, but the box
											// does not check that range.
											Children = {
												new TextBlock { Text = "Track protocol", Classes = { "label" } },
												Register(nameScope, new ComboBox {
													Name = "HardwareConnectionMarklinProtocol",
													Classes = { "input" },
													[!ItemsControl.ItemsSourceProperty] = new Binding("MarklinProtocols"),
													[!SelectingItemsControl.SelectedItemProperty] = new Binding(
														"MarklinProtocol",
														BindingMode.TwoWay),
												}),
												new TextBlock {
													Text = "Which digital protocol this layout's locomotives and points run. On a Central Station the protocol is not a preference: it is part of the address, so a row set to the wrong one commands a decoder nobody has and the layout looks dead. Motorola is a Central Station's own native protocol and what most Märklin railways run; choose DCC if your decoders are DCC ones, or mfx if the station has enrolled them.",
													Classes = { "hint" },
													Margin = new Thickness(0, 3, 0, 0),
													TextWrapping = TextWrapping.Wrap,
												},
											},
										},
										new StackPanel {
											Children = {
												new TextBlock { Text = "S88 modules", Classes = { "label" } },
												Register(nameScope, new TextBox {
													Name = "HardwareConnectionMarklinModules",
													Classes = { "input" },
													[!TextBox.TextProperty] = new Binding(
														"MarklinS88ModulesText",
														BindingMode.TwoWay),
													MaxLength = 4,
													PlaceholderText = "0",
												}),
												new TextBlock {
													Text = "How many S88 feedback modules hang off this station, each carrying sixteen contacts. Leave it at zero if there are none: this connection then sends no S88 frames and reports no block occupancy. Every module you declare is read at connect, so a train's block is known before it moves, and contacts are numbered the way the station numbers them — module 2 port 1 is contact 17.",
													Classes = { "hint" },
													Margin = new Thickness(0, 3, 0, 0),
													TextWrapping = TextWrapping.Wrap,
												},
											},
										},
										new StackPanel {
											Children = {
												new TextBlock { Text = "Accessory switch time (ms)", Classes = { "label" } },
												Register(nameScope, new TextBox {
													Name = "HardwareConnectionMarklinSwitchTime",
													Classes = { "input" },
													[!TextBox.TextProperty] = new Binding(
														"MarklinSwitchTimeText",
														BindingMode.TwoWay),
													MaxLength = 4,
													PlaceholderText = "200",
												}),
												new TextBlock {
													Text = "How long a point's coil is energized, between 10 and 2000 milliseconds. The time is sent with the command, so the station cuts the coil itself even if this computer stops talking. Raise it if a point does not complete its throw; lower it if a motor gets warm.",
													Classes = { "hint" },
													Margin = new Thickness(0, 3, 0, 0),
													TextWrapping = TextWrapping.Wrap,
												},
											},
										},
									},
								},
								new StackPanel {
									[!Visual.IsVisibleProperty] = new Binding("EndpointIsAiu"),
									Children = {
										new TextBlock { Text = "AIU cab addresses", Classes = { "label" } },
										Register(nameScope, new TextBox {
											Name = "HardwareConnectionAiuBoards",
											Classes = { "input" },
											[!TextBox.TextProperty] = new Binding(
												"AiuBoardAddressesText",
												BindingMode.TwoWay),
											MaxLength = 200,
											PlaceholderText = "48, 49, 50, 51, 52, 53, 54",
										}),
										new TextBlock {
											Text = "The cab-bus address of every NCE AIU on this layout, separated by commas, each between 1 and 63. Leave it empty if there are none: this connection then sends no AIU frames and reports no block occupancy. Every address you list is polled, so a train's block is known before it moves. Read the addresses off the AIUs themselves, not off their order on the bus.",
											Classes = { "hint" },
											Margin = new Thickness(0, 3, 0, 0),
											TextWrapping = TextWrapping.Wrap,
										},
									},
								},
								Register(nameScope, new Expander {
									Name = "HardwareConnectionAdvanced",
									Classes = { "section" },
									Header = "Advanced transport and capabilities",
									Content = new StackPanel {
										Spacing = 12,
										Children = {
											new TextBlock {
												// The expander starts with TransportSummary,
												// followed by a three-column grid for compatibility
												// mode, port and baud. The JSON box caps input at
												// 1048576 characters, which is 1024 × 1024. Below
												// that come the Enabled, Primary and Auto-connect
												// checkboxes, all bound two-way to
												// SelectedConfiguration. Only Enabled is registered,
												// so Primary and Auto-connect cannot be found by
												// name. The capability list builds its panel with
												// BuildCapabilityItemsPanel and its rows with
												// BuildCapabilityChoiceItem. The clear checkbox
												// appears only while CanClearCurrentConfiguration is
												// true.
												[!TextBlock.TextProperty] = new Binding("TransportSummary"),
												Classes = { "hint" },
											},
											new Grid {
												ColumnDefinitions = new ColumnDefinitions("*,*,*"),
												ColumnSpacing = 12,
												Children = {
													new StackPanel {
														// Columns 0, 1 and 2 map onto the "*,*,*"
														// definitions, giving the three boxes equal widths.
														// The baud tooltip says 0 defers to the driver's own
														// configuration. MaxLength 7 allows at most seven
														// characters, enough for a seven-digit rate.
														[Grid.ColumnProperty] = 0,
														Children = {
															new TextBlock { Text = "Compatibility mode", Classes = { "label" } },
															Register(nameScope, new TextBox {
																Name = "HardwareConnectionMode",
																Classes = { "input" },
																[!TextBox.TextProperty] = new Binding(
																	"CompatibilityMode",
																	BindingMode.TwoWay),
																MaxLength = 128,
															}),
														},
													},
													new StackPanel {
														[Grid.ColumnProperty] = 1,
														Children = {
															new TextBlock { Text = "Port", Classes = { "label" } },
															Register(nameScope, new TextBox {
																Name = "HardwareConnectionPort",
																Classes = { "input" },
																[!TextBox.TextProperty] = new Binding(
																	"PortText",
																	BindingMode.TwoWay),
																MaxLength = 500,
															}),
														},
													},
													new StackPanel {
														[Grid.ColumnProperty] = 2,
														Children = {
															new TextBlock { Text = "Baud rate", Classes = { "label" } },
															Register(nameScope, new TextBox {
																Name = "HardwareConnectionBaud",
																Classes = { "input" },
																[!TextBox.TextProperty] = new Binding(
																	"BaudText",
																	BindingMode.TwoWay),
																MaxLength = 7,
																[ToolTip.TipProperty] = "0 uses the driver's own configuration.",
															}),
														},
													},
												},
											},
											new StackPanel {
												Children = {
													new TextBlock { Text = "Driver configuration JSON", Classes = { "label" } },
													Register(nameScope, new TextBox {
														Name = "HardwareConnectionConfig",
														Classes = { "input" },
														[!TextBox.TextProperty] = new Binding(
															"ConfigurationJson",
															BindingMode.TwoWay),
														AcceptsReturn = true,
														TextWrapping = TextWrapping.Wrap,
														MinHeight = 90,
														MaxHeight = 240,
														MaxLength = 1048576,
														[ToolTip.TipProperty] = "Advanced settings override the basic endpoint. Editing the basic driver or endpoint rebuilds transport fields; unrelated edits preserve this JSON.",
													}),
												},
											},
											new WrapPanel {
												Children = {
													Register(nameScope, new CheckBox {
														Name = "HardwareConnectionEnabled",
														Content = "Enabled configuration",
														[!ToggleButton.IsCheckedProperty] = new Binding(
															"SelectedConfiguration.Enabled",
															BindingMode.TwoWay),
														Margin = new Thickness(0, 0, 16, 4),
													}),
													new CheckBox {
														Content = "Primary",
														[!ToggleButton.IsCheckedProperty] = new Binding(
															"SelectedConfiguration.Primary",
															BindingMode.TwoWay),
														Margin = new Thickness(0, 0, 16, 4),
													},
													new CheckBox {
														Content = "Auto-connect preference",
														[!ToggleButton.IsCheckedProperty] = new Binding(
															"SelectedConfiguration.AutoConnect",
															BindingMode.TwoWay),
														Margin = new Thickness(0, 0, 16, 4),
													},
												},
											},
											new StackPanel {
												Spacing = 6,
												Children = {
													new TextBlock { Text = "Saved capability choices", Classes = { "label" } },
													new ItemsControl {
														[!ItemsControl.ItemsSourceProperty] = new Binding("SelectedCapabilityChoices"),
														ItemsPanel = new FuncTemplate<Panel?>(BuildCapabilityItemsPanel),
														ItemTemplate = new FuncDataTemplate<HardwareCapabilityChoice>(
															(_, scope) => BuildCapabilityChoiceItem(scope)),
													},
													new TextBlock {
														[!TextBlock.TextProperty] = new Binding("CapabilityChoiceSummary"),
														Classes = { "hint" },
													},
												},
											},
											Register(nameScope, new CheckBox {
												Name = "HardwareConnectionClear",
												[!Visual.IsVisibleProperty] = new Binding("CanClearCurrentConfiguration"),
												[!ToggleButton.IsCheckedProperty] = new Binding(
													"ClearCurrentConfiguration",
													BindingMode.TwoWay),
												Content = new TextBlock {
													Text = "Clear this slot's configuration when I save",
													TextWrapping = TextWrapping.Wrap,
												},
											}),
										},
									},
								}),
							},
						},
					},
					new Border {
						Classes = { "row" },
						Child = new TextBlock {
							[!TextBlock.TextProperty] = new Binding("Message"),
							Classes = { "body" },
						},
					},
				},
			};
		}

		/// <summary>
		/// Adds a control to the name scope and returns that same instance, so it can be written
		/// inline inside a collection initializer. Every caller in Build sets Name in the control's
		/// object initializer, and that initializer has finished before Register receives the
		/// control. This is why Name is expected to be set when the control arrives.
		/// </summary>
		private static T Register<T>(INameScope nameScope, T control) where T : Control
		{
			// A name scope maps one name to one control, so each name passed in must differ from
			// every other name registered in the same scope. Reusing a name in the scope would
			// make it ambiguous which control a lookup returns.
			nameScope.Register(control.Name!, control);
			// Returning the same instance keeps the registered control and the one placed in the
			// tree identical, so a lookup by name reaches the control the user actually sees.
			return control;
		}
	}
}
