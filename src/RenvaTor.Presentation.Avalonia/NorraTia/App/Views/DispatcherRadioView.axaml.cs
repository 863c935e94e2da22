/*
 * Turns presses on a push-to-talk button into start and finish calls on a radio view model, from
 * both pointer and keyboard input. The view model is taken from the data context each time it
 * changes, and every handler skips the call while none is set. For keys, a held flag lets
 * auto-repeated key-downs start only one turn and lets either key-up or focus loss finish it.
 */
using System;
using System.Resources;
using System.Threading.Tasks;
using NorraTia.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace NorraTia.App.Views
{
    public partial class DispatcherRadioView : UserControl
    {
        private DispatcherRadioViewModel? _vm;
        /// <summary>
        /// True from a Space or Enter key-down that started a turn until the key-up or focus loss
        /// that ends it.
        /// </summary>
        private bool _keyHeld;

        public DispatcherRadioView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => Wire(DataContext as DispatcherRadioViewModel);
            // handledEventsToo makes these handlers run even after the button's own handling has
            // marked the pointer event handled.
            PushToTalkButton.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
                RoutingStrategies.Bubble, handledEventsToo: true);
            PushToTalkButton.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
                RoutingStrategies.Bubble, handledEventsToo: true);
            PushToTalkButton.PointerCaptureLost += OnPointerCaptureLost;
            // Tunnel routing runs these before the button's bubbling key handlers, and marking
            // Space or Enter handled stops them reaching those handlers.
            PushToTalkButton.AddHandler(InputElement.KeyDownEvent, OnPushToTalkKeyDown,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            PushToTalkButton.AddHandler(InputElement.KeyUpEvent, OnPushToTalkKeyUp,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            PushToTalkButton.LostFocus += OnPushToTalkLostFocus;
        }

        private static bool IsPushToTalkKey(Key key) =>
            key is Key.Space or Key.Enter;

        private void OnPushToTalkKeyDown(object? sender, KeyEventArgs e)
        {
            if (!IsPushToTalkKey(e.Key)) return;
            e.Handled = true;
            // Handled is already set, so repeats and presses without a view model are still
            // consumed.
            if (_keyHeld || _vm is null) return;
            _keyHeld = true;
            _vm.PushToTalkDown();
        }

        private async void OnPushToTalkKeyUp(object? sender, KeyEventArgs e)
        {
            if (!IsPushToTalkKey(e.Key)) return;
            e.Handled = true;
            if (!_keyHeld) return;
            _keyHeld = false;
            await ResolveTurnAsync();
        }

        /// <summary>
        /// Once focus leaves, the key-up no longer reaches the button, so the held turn is finished
        /// here instead.
        /// </summary>
        private async void OnPushToTalkLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!_keyHeld) return;
            _keyHeld = false;
            await ResolveTurnAsync();
        }

        private async Task ResolveTurnAsync()
        {
            if (_vm is null) return;
            await _vm.PushToTalkUpAsync();
        }

        private void Wire(DispatcherRadioViewModel? vm)
        {
            _vm = vm;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
            _vm?.PushToTalkDown();

        private async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_vm is null) return;
            await _vm.PushToTalkUpAsync();
        }

        /// <summary>
        /// Also finishes the turn when the release will not be delivered to the button.
        /// </summary>
        private async void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (_vm is null) return;
            await _vm.PushToTalkUpAsync();
        }
    }
}
