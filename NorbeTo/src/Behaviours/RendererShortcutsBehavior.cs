/*
 * Keyboard shortcut handler for the renderer view. It watches PreviewKeyDown on its element, maps
 * modifier and key pairs to commands on the RendererMainViewModel data context, and runs the first
 * match. Most shortcuts act only while keyboard focus is inside NodeEditor and not in a text box.
 * NodeEditor, ToolsPanel and WorkArea serve only for focus checks and for moving focus after
 * presentation mode or the tools panel is toggled.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Renderer.Nodes;

namespace NorbeTo.Behaviours
{
    public sealed class RendererShortcutsBehavior : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty NodeEditorProperty =
            DependencyProperty.Register(nameof(NodeEditor), typeof(UIElement), typeof(RendererShortcutsBehavior));

        public static readonly DependencyProperty ToolsPanelProperty =
            DependencyProperty.Register(nameof(ToolsPanel), typeof(UIElement), typeof(RendererShortcutsBehavior));

        public static readonly DependencyProperty WorkAreaProperty =
            DependencyProperty.Register(nameof(WorkArea), typeof(UIElement), typeof(RendererShortcutsBehavior));

        public UIElement? NodeEditor
        {
            get => (UIElement?)GetValue(NodeEditorProperty);
            set => SetValue(NodeEditorProperty, value);
        }

        public UIElement? ToolsPanel
        {
            get => (UIElement?)GetValue(ToolsPanelProperty);
            set => SetValue(ToolsPanelProperty, value);
        }

        public UIElement? WorkArea
        {
            get => (UIElement?)GetValue(WorkAreaProperty);
            set => SetValue(WorkAreaProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
            base.OnDetaching();
        }

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || AssociatedObject.DataContext is not RendererMainViewModel viewModel)
            {
                return;
            }

            NodeEditorViewModel nodeEditorViewModel = viewModel.NodeEditorViewModel;
            // Text boxes inside the editor are excluded so their own editing keys, such as Ctrl+V,
            // keep working.
            bool isNodeEditorFocused = NodeEditor?.IsKeyboardFocusWithin == true &&
                                       Keyboard.FocusedElement is not TextBoxBase;
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey; without
            // this Alt+G would never match.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Modifiers must match exactly, so Ctrl+Shift+S does not save. Arms are tried in
            // order: Ctrl+P with 2 held toggles the tools panel anywhere, while Ctrl+P with 1 held
            // toggles presentation mode only inside the editor.
            ICommand? command = (Keyboard.Modifiers, key) switch
            {
                (ModifierKeys.Control, Key.S) => nodeEditorViewModel.SaveProjectCommand,
                (ModifierKeys.Control, Key.P) when IsNumberDown(Key.D2, Key.NumPad2) => viewModel.ToggleToolsPanelCommand,
                (ModifierKeys.Control, Key.P) when isNodeEditorFocused && IsNumberDown(Key.D1, Key.NumPad1) =>
                    nodeEditorViewModel.TogglePresentationModeCommand,
                (ModifierKeys.Control, Key.Right) when isNodeEditorFocused => nodeEditorViewModel.PresentationNextCommand,
                (ModifierKeys.Control, Key.Left) when isNodeEditorFocused => nodeEditorViewModel.PresentationPreviousCommand,
                (ModifierKeys.Control, Key.Down) when isNodeEditorFocused => nodeEditorViewModel.PresentationSourceCommand,
                (ModifierKeys.Control, Key.Up) when isNodeEditorFocused => nodeEditorViewModel.PresentationPreviousSourceCommand,
                (ModifierKeys.Control, Key.V) when isNodeEditorFocused => viewModel.LoadFileViewModel.PasteImageFromClipboardCommand,
                (ModifierKeys.Alt, Key.G) when isNodeEditorFocused =>
                    nodeEditorViewModel.AddGroupNodeCommand,
                _ => null
            };

            if (command is null)
            {
                return;
            }

            // Auto-repeat of G, P, S or V is swallowed so a held key fires once; arrow keys may
            // repeat to keep stepping through the presentation.
            bool isRepeat = e.IsRepeat && key is
                Key.G or Key.P or Key.S or Key.V;
            if (isRepeat)
            {
                e.Handled = true;
                return;
            }

            // A command that cannot run leaves the key unhandled, so it goes on to other handlers.
            if (!command.CanExecute(null))
            {
                return;
            }

            e.Handled = true;
            // Presentation toggling is awaited so focus moves into the node editor only after the
            // mode switch finishes.
            if (ReferenceEquals(command, nodeEditorViewModel.TogglePresentationModeCommand))
            {
                await nodeEditorViewModel.TogglePresentationModeCommand.ExecuteAsync(null);
                NodeEditor?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                return;
            }

            // When the visible tools panel is about to be hidden while it holds focus, focus moves
            // to the work area first so it is not left on a hidden element.
            if (ReferenceEquals(command, viewModel.ToggleToolsPanelCommand) && viewModel.IsToolsPanelVisible)
            {
                if (ToolsPanel?.IsKeyboardFocusWithin == true)
                {
                    WorkArea?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
            }

            // Pasting an image first leaves presentation mode when that is possible.
            if (key == Key.V && nodeEditorViewModel.StopPresentationModeCommand.CanExecute(null))
            {
                nodeEditorViewModel.StopPresentationModeCommand.Execute(null);
            }

            command.Execute(null);
        }

        private static bool IsNumberDown(Key number, Key numPadNumber)
            => Keyboard.IsKeyDown(number) || Keyboard.IsKeyDown(numPadNumber);
    }
}
