/*
 * Declares a user control that exposes bindable slots for one project entry. It has five commands
 * (open, open folder, remove, rename, share), a parameter property for each of the first three,
 * and three flags for tool buttons, cloud state and shared access. No registration passes
 * metadata, so every command and parameter starts as null and every flag as false until a binding
 * supplies a value. The constructor only loads markup, and no code here invokes any command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Skeleton
{
    public partial class SkeletonProject : UserControl
    {
        public SkeletonProject()
        {
            InitializeComponent();
        }

        // ── Команды action-кнопок ─────────────────────────────────────────────────
        public static readonly DependencyProperty OpenCommandProperty =
            DependencyProperty.Register(
                nameof(OpenCommand),
                typeof(ICommand),
                typeof(SkeletonProject));

        /// <summary>
        /// Declared non-nullable, but the registration has no metadata, so the default is null and
        /// reading it before binding returns null.
        /// </summary>
        public ICommand OpenCommand
        {
            get => (ICommand)GetValue(OpenCommandProperty);
            set => SetValue(OpenCommandProperty, value);
        }

        /// <summary>
        /// Typed object, so any value, including null, can travel with OpenCommand; the control
        /// stores it without conversion.
        /// </summary>
        public static readonly DependencyProperty OpenCommandParameterProperty =
            DependencyProperty.Register(
                nameof(OpenCommandParameter),
                typeof(object),
                typeof(SkeletonProject));

        /// <summary>
        /// GetValue already returns object, so no cast is needed here, unlike in the command
        /// wrappers.
        /// </summary>
        public object OpenCommandParameter
        {
            get => GetValue(OpenCommandParameterProperty);
            set => SetValue(OpenCommandParameterProperty, value);
        }

        /// <summary>
        /// Follows the same registration pattern as OpenCommand, with a null default and a paired
        /// parameter property below.
        /// </summary>
        public static readonly DependencyProperty OpenFolderCommandProperty =
            DependencyProperty.Register(
                nameof(OpenFolderCommand),
                typeof(ICommand),
                typeof(SkeletonProject));

        public ICommand OpenFolderCommand
        {
            get => (ICommand)GetValue(OpenFolderCommandProperty);
            set => SetValue(OpenFolderCommandProperty, value);
        }

        public static readonly DependencyProperty OpenFolderCommandParameterProperty =
            DependencyProperty.Register(
                nameof(OpenFolderCommandParameter),
                typeof(object),
                typeof(SkeletonProject));

        public object OpenFolderCommandParameter
        {
            get => GetValue(OpenFolderCommandParameterProperty);
            set => SetValue(OpenFolderCommandParameterProperty, value);
        }

        /// <summary>
        /// Follows the same pattern again: a null default until bound, with RemoveCommandParameter
        /// as its argument slot.
        /// </summary>
        public static readonly DependencyProperty RemoveCommandProperty =
            DependencyProperty.Register(
                nameof(RemoveCommand),
                typeof(ICommand),
                typeof(SkeletonProject));

        public ICommand RemoveCommand
        {
            get => (ICommand)GetValue(RemoveCommandProperty);
            set => SetValue(RemoveCommandProperty, value);
        }

        public static readonly DependencyProperty RemoveCommandParameterProperty =
            DependencyProperty.Register(
                nameof(RemoveCommandParameter),
                typeof(object),
                typeof(SkeletonProject));

        public object RemoveCommandParameter
        {
            get => GetValue(RemoveCommandParameterProperty);
            set => SetValue(RemoveCommandParameterProperty, value);
        }

        /// <summary>Показывать ли кнопки-инструменты.</summary>
        public static readonly DependencyProperty ShowToolsButtonsProperty =
            DependencyProperty.Register(
                nameof(ShowToolsButtons),
                typeof(bool),
                typeof(SkeletonProject));

        /// <summary>
        /// The cast to bool is safe even when unset: a value-typed property registered without
        /// metadata defaults to false, never null.
        /// </summary>
        public bool ShowToolsButtons
        {
            get => (bool)GetValue(ShowToolsButtonsProperty);
            set => SetValue(ShowToolsButtonsProperty, value);
        }

        // ── Cloud-поля ────────────────────────────────────────────────────────────

        /// <summary>Является ли проект облачным.</summary>
        public static readonly DependencyProperty IsCloudProjectProperty =
            DependencyProperty.Register(
                nameof(IsCloudProject),
                typeof(bool),
                typeof(SkeletonProject));

        /// <summary>
        /// Defaults to false, as does HasSharedAccess below; both are plain stored flags with no
        /// change callback.
        /// </summary>
        public bool IsCloudProject
        {
            get => (bool)GetValue(IsCloudProjectProperty);
            set => SetValue(IsCloudProjectProperty, value);
        }

        public static readonly DependencyProperty HasSharedAccessProperty =
            DependencyProperty.Register(
                nameof(HasSharedAccess),
                typeof(bool),
                typeof(SkeletonProject));

        public bool HasSharedAccess
        {
            get => (bool)GetValue(HasSharedAccessProperty);
            set => SetValue(HasSharedAccessProperty, value);
        }

        /// <summary>
        /// Команда переименования
        /// </summary>
        public static readonly DependencyProperty RenameCommandProperty =
            DependencyProperty.Register(
                nameof(RenameCommand),
                typeof(ICommand),
                typeof(SkeletonProject));
        /// <summary>
        /// Unlike open, open folder and remove, rename and share have no paired parameter property.
        /// </summary>
        public ICommand? RenameCommand
        {
            get => (ICommand?)GetValue(RenameCommandProperty);
            set => SetValue(RenameCommandProperty, value);
        }

        /// <summary>
        /// Команда для расшаривания
        /// </summary>
        public static readonly DependencyProperty ShareCommandProperty =
            DependencyProperty.Register(
                nameof(ShareCommand),
                typeof(ICommand),
                typeof(SkeletonProject));
        public ICommand? ShareCommand
        {
            get => (ICommand?)GetValue(ShareCommandProperty);
            set => SetValue(ShareCommandProperty, value);
        }
    }
}
