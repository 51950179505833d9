/*
 * Shows the application's modal content dialogs through a keyed table of factories. The
 * constructor fills a dictionary that maps each DialogKey to a function that turns an optional
 * data object into a new ContentDialog. ShowAsync looks up that factory, builds the dialog on the
 * UI dispatcher thread and passes it to the injected dialog service. The typed helper methods wrap
 * ShowAsync: they send a data record or mutable data object in and translate the
 * ContentDialogResult back into a bool, string or ProjectSource. For text input and single
 * selection, the factory's button handler writes the user's choice into the same data object that
 * the helper reads after the await.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using NorbeTo.Services.Ui;
using Wpf.Ui;
using Wpf.Ui.Controls;
using static NorbeTo.Core.Workspaces.ProjectDefinition;
using TextBlock = System.Windows.Controls.TextBlock;
using Image = System.Windows.Controls.Image;

namespace NorbeTo.Services
{
    public sealed class ContentDialogManager : IContentDialogManager
    {
        /// <summary>
        /// Displays the dialogs the factories build; each one is passed to its ShowAsync together
        /// with the caller's cancellation token.
        /// </summary>
        private readonly IContentDialogService _contentDialogService;
        private readonly UiState _uiState;

        public ContentDialogManager(
            IContentDialogService contentDialogService,
            UiState uiState)
        {
            // Both dependencies are required, and a null argument throws before any dialog is
            // registered.
            _contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
            _uiState = uiState ?? throw new ArgumentNullException(nameof(uiState));

            // The _definitions field initializer has already run when the constructor body
            // executes, so the dictionary exists here. After this call every key registered below
            // can be shown.
            RegisterDefaults();
        }

        /// <summary>
        /// Builds and shows the dialog registered for key, passing data to its factory unchanged. A
        /// new ContentDialog is created on every call, so handlers attached inside a factory never
        /// carry over from one showing to the next. The returned task completes with the button
        /// result reported by the dialog service.
        /// </summary>
        public Task<ContentDialogResult> ShowAsync(
            DialogKey key,
            object? data = null,
            CancellationToken cancellationToken = default)
        {
            // An unregistered key fails at once with KeyNotFoundException instead of showing an
            // empty dialog.
            if (!_definitions.TryGetValue(key, out var factory))
                throw new KeyNotFoundException($"Dialog '{key}' is not registered in ContentDialogManager.");

            // WPF controls must be created and shown on the UI thread, so the application's
            // dispatcher is required. If no Application exists yet, this throws
            // InvalidOperationException.
            var dispatcher = Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("Application.Current.Dispatcher is null (UI not initialized).");

            // When already on the UI thread, the dialog is built and shown directly, with no
            // dispatcher round trip.
            if (dispatcher.CheckAccess())
            {
                var dialog = factory(data);
                return _contentDialogService.ShowAsync(dialog, cancellationToken);
            }

            // From any other thread the work is queued to the dispatcher. InvokeAsync yields an
            // operation whose result is itself the dialog task, and Unwrap flattens it, so the
            // caller's task completes when the dialog closes rather than when the work was merely
            // queued.
            return dispatcher.InvokeAsync(() =>
            {
                var dialog = factory(data);
                return _contentDialogService.ShowAsync(dialog, cancellationToken);
            }).Task.Unwrap();
        }

        /// <summary>
        /// Asks whether to load a whole workflow. The count is boxed into the data argument and
        /// read back by the LoadWorkflowPrompt factory; for example, 5 gives a primary button
        /// reading "Load 5 items". Primary maps to true (load all), Secondary to false (load one),
        /// and the close button or any other result to null.
        /// </summary>
        public async Task<bool?> ConfirmLoadWorkflowAsync(
            int itemsCount,
            CancellationToken cancellationToken = default)
        {
            var result = await ShowAsync(DialogKey.LoadWorkflowPrompt, itemsCount, cancellationToken);

            return result switch
            {
                ContentDialogResult.Primary => true,
                ContentDialogResult.Secondary => false,
                _ => null
            };
        }

        /// <summary>
        /// Shows an informational dialog whose title carries the given symbol. With oneButton true,
        /// the InfoWithIconOneButton definition is used, which sets no button text; otherwise
        /// InfoWithIcon adds an OK primary button. The dialog result is not exposed to the caller.
        /// </summary>
        public Task ShowInfoIconAsync(
            string title,
            string message,
            SymbolRegular symbol = SymbolRegular.Info24,
            bool oneButton = false,
            CancellationToken cancellationToken = default)
            => ShowAsync(
                oneButton ? DialogKey.InfoWithIconOneButton : DialogKey.InfoWithIcon,
                new InfoWithVisualData(title, message, null, symbol),
                cancellationToken);

        /// <summary>
        /// Shows the same content as ShowInfoIconAsync, but builds it with InfoWithIconCloseButton,
        /// whose only configured button is Close, which is also the default.
        /// </summary>
        public Task ShowInfoIconCloseAsync(
            string title,
            string message,
            SymbolRegular symbol = SymbolRegular.Info24,
            CancellationToken cancellationToken = default)
            => ShowAsync(
                DialogKey.InfoWithIconCloseButton,
                new InfoWithVisualData(title, message, null, symbol),
                cancellationToken);

        /// <summary>
        /// Passes no symbol, and the InfoWithImage factory titles the dialog with Info24 in any
        /// case. packUriImage must be an absolute URI, because it is parsed with UriKind.Absolute
        /// when the body is built.
        /// </summary>
        public Task ShowInfoImageAsync(
            string title,
            string message,
            string packUriImage,
            CancellationToken cancellationToken = default)
            => ShowAsync(
                DialogKey.InfoWithImage,
                new InfoWithVisualData(title, message, packUriImage, null),
                cancellationToken);

        /// <summary>
        /// Returns the entered text, or null when the dialog ends with anything other than the
        /// primary button. The data object is shared with the TextInput factory, whose
        /// ButtonClicked handler stores the text box contents in Result on a primary click.
        /// </summary>
        public async Task<string?> ShowTextInputAsync(
            string title,
            string message,
            string defaultValue = "",
            CancellationToken cancellationToken = default)
        {
            var data = new TextInputData
            {
                Title = title,
                Message = message,
                DefaultValue = defaultValue
            };

            var result = await ShowAsync(DialogKey.TextInput, data, cancellationToken);
            // Result is read only for a primary outcome. For example, typing "abc" and then
            // pressing Cancel returns null even though the box held text.
            return result == ContentDialogResult.Primary ? data.Result : null;
        }

        /// <summary>
        /// Shows a list of options and returns the Id of the chosen one, or null if the dialog ends
        /// any other way. The list follows the order of options, and the first option starts
        /// selected.
        /// </summary>
        public async Task<string?> ShowSingleSelectionAsync(
            string title,
            string message,
            IReadOnlyList<SingleSelectionOption> options,
            string primaryButtonText = "Select",
            CancellationToken cancellationToken = default)
        {
            // A null list is rejected here. An empty list is accepted, but it leaves nothing to
            // select and the primary button disabled.
            ArgumentNullException.ThrowIfNull(options);

            var data = new SingleSelectionData
            {
                Title = title,
                Message = message,
                Options = options,
                PrimaryButtonText = primaryButtonText
            };

            var result = await ShowAsync(DialogKey.SingleSelection, data, cancellationToken);
            // data.Result holds the Tag of the selected ListBoxItem, which the factory sets when
            // the primary button is clicked.
            return result == ContentDialogResult.Primary ? data.Result : null;
        }

        /// <summary>
        /// Maps the destination dialog's buttons: Primary is the Cloud button, Secondary is the
        /// Local button, and Cancel or any other result yields null. The dialog's default button is
        /// Close.
        /// </summary>
        public async Task<ProjectSource?> ShowProjectSaveDestinationAsync(CancellationToken cancellationToken = default)
        {
            var result = await ShowAsync(DialogKey.ProjectSaveDestination, null, cancellationToken);
            return result switch
            {
                ContentDialogResult.Primary => ProjectSource.Cloud,
                ContentDialogResult.Secondary => ProjectSource.Local,
                _ => null
            };
        }

        // -------------------------------------------------
        // DIALOG DATA
        // -------------------------------------------------

        public sealed record InfoWithVisualData(
            string Title,
            string Message,
            string? PackUriImage,
            SymbolRegular? Symbol);

        /// <summary>
        /// Payload for the TextInfo dialog. Text is shown read-only, and it is what the Copy button
        /// places on the clipboard.
        /// </summary>
        public sealed record TextInfoData(
            string Title,
            string Text);

        /// <summary>
        /// Mutable payload for the TextInput dialog. The init properties configure the dialog,
        /// while Result is written by the dialog's primary-button handler and otherwise stays null.
        /// </summary>
        public sealed class TextInputData
        {
            public string Title { get; init; } = "Input";
            public string Message { get; init; } = "";
            public string DefaultValue { get; init; } = "";
            public string? Result { get; set; }
        }

        /// <summary>
        /// One selectable entry. Id is returned to the caller, Title is shown in bold, and
        /// Description, when not blank, appears in smaller text beneath it.
        /// </summary>
        public sealed record SingleSelectionOption(
            string Id,
            string Title,
            string? Description = null);

        /// <summary>
        /// Mutable payload for the SingleSelection dialog. Options defaults to an empty array, so a
        /// default-constructed instance enumerates to nothing rather than null.
        /// </summary>
        public sealed class SingleSelectionData
        {
            public string Title { get; init; } = "Select";
            public string Message { get; init; } = "";
            public IReadOnlyList<SingleSelectionOption> Options { get; init; } = Array.Empty<SingleSelectionOption>();
            public string PrimaryButtonText { get; init; } = "Select";
            /// <summary>
            /// Set to the selected option's Id on a primary click; otherwise left null.
            /// </summary>
            public string? Result { get; set; }
        }

        /// <summary>
        /// Payload for ConfirmationWithIcon. Its default button is the close button unless the
        /// caller picks another.
        /// </summary>
        public sealed record ConfirmationWithIconData(
            string Title,
            string Message,
            SymbolRegular Symbol = SymbolRegular.Question24,
            string PrimaryText = "OK",
            string CloseText = "Cancel",
            ContentDialogButton DefaultButton = ContentDialogButton.Close);

        /// <summary>
        /// One bullet row: a symbol drawn in a rounded tile beside wrapped text.
        /// </summary>
        public sealed record ConfirmationBullet(
            SymbolRegular Symbol,
            string Text);

        /// <summary>
        /// Payload for ConfirmationWithBullets. Unlike ConfirmationWithIconData, its default button
        /// is Primary. Intro may be blank, in which case no intro paragraph is drawn.
        /// </summary>
        public sealed record ConfirmationWithBulletsData(
            string Title,
            string Intro,
            IReadOnlyList<ConfirmationBullet> Bullets,
            SymbolRegular Symbol = SymbolRegular.QuestionCircle24,
            string PrimaryText = "OK",
            string CloseText = "Cancel",
            ContentDialogButton DefaultButton = ContentDialogButton.Primary);

        /// <summary>
        /// Builds a horizontal title: the symbol icon at iconSize, an 8-unit gap, then the title
        /// text, both vertically centred. It returns object because the result is assigned to
        /// ContentDialog.Title, and every registration here passes 18.
        /// </summary>
        private static object BuildTitleWithIcon(SymbolRegular symbol, string titleText, double iconSize = 18)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            panel.Children.Add(new SymbolIcon
            {
                Symbol = symbol,
                FontSize = iconSize,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            panel.Children.Add(new TextBlock
            {
                Text = titleText,
                VerticalAlignment = VerticalAlignment.Center
            });

            return panel;
        }

        /// <summary>
        /// Builds an image stacked above wrapping text. The image is loaded from an absolute pack
        /// URI, scaled uniformly into a fixed height of 420 with high-quality bitmap scaling, and
        /// followed by 12 units of space. The text wraps at 600 units wide.
        /// </summary>
        private static UIElement BuildImageAboveTextContent(string imagePackUri, string text)
        {
            var img = new Image
            {
                Source = new BitmapImage(new Uri(imagePackUri, UriKind.Absolute)),
                Stretch = Stretch.Uniform,
                Height = 420,
                Margin = new Thickness(0, 0, 0, 12)
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            var tb = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children =
        {
            img,
            tb
        }
            };

            return panel;
        }

        /// <summary>
        /// Returns a borderless read-only TextBox rather than a TextBlock, so long text can be
        /// scrolled in both directions and selected. The minimum size of 720 by 420 keeps the
        /// dialog large even when the text is short.
        /// </summary>
        private static UIElement BuildScrollableTextContent(string text)
        {
            return new System.Windows.Controls.TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(0),
                MinWidth = 720,
                MinHeight = 420,
                FontSize = 12
            };
        }

        /// <summary>
        /// Builds a vertical panel, at most 460 wide, holding an optional intro paragraph followed
        /// by one two-column row per bullet.
        /// </summary>
        private static UIElement BuildBulletedContent(
            string intro,
            IReadOnlyList<ConfirmationBullet> bullets)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                MaxWidth = 460
            };

            // A null, empty or whitespace intro adds nothing, so the first bullet row becomes the
            // top element.
            if (!string.IsNullOrWhiteSpace(intro))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = intro,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                });
            }

            // Each row gets a bottom margin of 12 except the last, which gets 0; with three
            // bullets the margins are 12, 12 and 0. An empty list yields a panel that holds only
            // the intro.
            for (var i = 0; i < bullets.Count; i++)
            {
                var item = bullets[i];

                var row = new Grid
                {
                    Margin = new Thickness(0, 0, 0, i == bullets.Count - 1 ? 0 : 12)
                };
                // The Auto column sizes to the 36-unit icon tile. The star column gives the text
                // all the remaining width, so the text wraps inside the panel.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var iconShell = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // SetResourceReference binds these brushes as dynamic resources, so the tile
                // follows theme changes made after the dialog is built.
                iconShell.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
                iconShell.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

                var icon = new SymbolIcon
                {
                    Symbol = item.Symbol,
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The icon foreground likewise resolves dynamically from the theme's accent text
                // brush.
                icon.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");

                iconShell.Child = icon;
                Grid.SetColumn(iconShell, 0);

                var text = new TextBlock
                {
                    Text = item.Text,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(text, 1);

                row.Children.Add(iconShell);
                row.Children.Add(text);

                panel.Children.Add(row);
            }

            return panel;
        }

        /// <summary>
        /// Maps each dialog key to a factory that receives the optional data object passed to
        /// ShowAsync. Assigning through the indexer means that registering a key again replaces the
        /// earlier factory.
        /// </summary>
        private readonly Dictionary<DialogKey, Func<object?, ContentDialog>> _definitions = new();

        /// <summary>
        /// Registers every built-in dialog. The fixed prompts (cloud project changed, save
        /// destination, unsaved changes, unsaved drawings, open or merge) ignore their data
        /// argument. The data-driven factories fall back to built-in content when the data is null
        /// or of another type.
        /// </summary>
        private void RegisterDefaults()
        {
            // ---------------------------
            // CloudProject Changed
            // ---------------------------
            _definitions[DialogKey.CloudProjectChanged] = _ => new ContentDialog
            {
                Title = BuildTitleWithIcon(SymbolRegular.Info24, "Save project", 18),
                PrimaryButtonText = "Update",
                PrimaryButtonAppearance = ControlAppearance.Primary,
                SecondaryButtonText = "Save as new",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = new TextBlock
                {
                    Text = "The cloud project has changed. Update the project, then save it again.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 520
                }
            };
            // ---------------------------
            // Save destination
            // ---------------------------
            _definitions[DialogKey.ProjectSaveDestination] = _ => new ContentDialog
            {
                Title = BuildTitleWithIcon(SymbolRegular.Save24, "Save project", 18),
                PrimaryButtonText = "Cloud",
                PrimaryButtonIcon = new SymbolIcon(SymbolRegular.Cloud24, 14, false),
                SecondaryButtonText = "Local",
                SecondaryButtonIcon = new SymbolIcon(SymbolRegular.Folder24, 14, false),
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                Content = new TextBlock
                {
                    Text = "Choose where to save this project.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 440
                }
            };

            // ---------------------------
            // Unsaved changes
            // ---------------------------
            _definitions[DialogKey.UnsavedChanges] = _ => new ContentDialog
            {
                Title = BuildTitleWithIcon(SymbolRegular.Question24, "Unsaved changes", 18),
                PrimaryButtonText = "Save",
                SecondaryButtonText = "Don't Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = "You have unsaved changes. Do you want to save?"
            };

            // ---------------------------
            // Unsaved drawings
            // ---------------------------
            _definitions[DialogKey.UnsavedDrawings] = _ => new ContentDialog
            {
                Title = BuildTitleWithIcon(SymbolRegular.Pen24, "Unsaved drawings", 18),
                PrimaryButtonText = "Yes",
                PrimaryButtonAppearance = ControlAppearance.Secondary,

                CloseButtonText = "No",
                CloseButtonAppearance = ControlAppearance.Primary,

                DefaultButton = ContentDialogButton.Primary,
                Content = "Do you want to discard unsaved drawings?"
            };

            // ---------------------------
            // Load workflow prompt
            // ---------------------------
            _definitions[DialogKey.LoadWorkflowPrompt] = data =>
            {
                // Only a boxed int is taken as the count. Any other data, including null, shows 0,
                // as in "Load 0 items".
                var count = data is int i ? i : 0;

                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(SymbolRegular.History24, "Load workflow", 18),
                    PrimaryButtonText = $"Load {count} items",
                    SecondaryButtonText = "Load one",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    Content = $"This media is part of a workflow containing {count} items. Would you like to load them all?"
                };
            };

            // ---------------------------
            // Open project / merge
            // ---------------------------
            _definitions[DialogKey.OpenOrMergeProject] = _ => new ContentDialog
            {
                Title = BuildTitleWithIcon(SymbolRegular.Folder24, "Open project", 18),
                PrimaryButtonText = "Open",
                SecondaryButtonText = "Merge",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = "You can open the project or merge it with the current one."
            };

            // ---------------------------
            // Info with image
            // ---------------------------
            _definitions[DialogKey.InfoWithImage] = data =>
            {
                // Without InfoWithVisualData, the dialog falls back to a built-in info image and
                // placeholder text. This definition sets no button text.
                var d = data as InfoWithVisualData ??
                        new InfoWithVisualData(
                            "Info",
                            "Message",
                            "pack://application:,,,/NorbeTo;component/resource/images/info.png",
                            null);

                {
                    // The title icon here is always Info24; the record's Symbol is not consulted.
                    return new ContentDialog
                    {
                        Title = BuildTitleWithIcon(SymbolRegular.Info24, d.Title, 18),
                        Content = BuildImageAboveTextContent(d.PackUriImage!, d.Message)
                    };
                }
            };

            _definitions[DialogKey.InfoWithIcon] = data =>
            {
                // A missing or mistyped payload gives an "Info" title with placeholder text.
                var d = data as InfoWithVisualData ??
                        new InfoWithVisualData(
                            "Info",
                            "Message",
                            null,
                            SymbolRegular.Info24);

                // A null Symbol in the record falls back to Info24 for the title icon, and OK is
                // both the only button and the default.
                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(d.Symbol ?? SymbolRegular.Info24, d.Title, 18),
                    PrimaryButtonText = "OK",
                    DefaultButton = ContentDialogButton.Primary,
                    Content = d.Message
                };
            };

            _definitions[DialogKey.InfoWithIconCloseButton] = data =>
            {
                var d = data as InfoWithVisualData ??
                        new InfoWithVisualData(
                            "Info",
                            "Message",
                            null,
                            SymbolRegular.Info24);

                // Only a close button is configured, and it is also the default button.
                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(d.Symbol ?? SymbolRegular.Info24, d.Title, 18),
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Close,
                    Content = d.Message
                };
            };

            _definitions[DialogKey.InfoWithIconOneButton] = data =>
            {
                var d = data as InfoWithVisualData ??
                        new InfoWithVisualData(
                            "Info",
                            "Message",
                            null,
                            SymbolRegular.Info24);

                // Neither a primary nor a close button text is set for this variant.
                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(d.Symbol ?? SymbolRegular.Info24, d.Title, 18),
                    Content = d.Message
                };
            };

            // ---------------------------
            // Text info
            // ---------------------------
            _definitions[DialogKey.TextInfo] = data =>
            {
                // Missing data shows "No data." under an "Info" title.
                var d = data as TextInfoData ??
                        new TextInfoData("Info", "No data.");

                var dialog = new ContentDialog
                {
                    Title = BuildTitleWithIcon(SymbolRegular.Info24, d.Title, 18),
                    PrimaryButtonText = "Copy",
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Primary,
                    Content = BuildScrollableTextContent(d.Text)
                };

                // The Copy button is the primary button. On a click, the full text is placed on
                // the clipboard, with an empty string substituted if Text is null.
                dialog.ButtonClicked += (_, args) =>
                {
                    if (args.Button == ContentDialogButton.Primary)
                        System.Windows.Clipboard.SetText(d.Text ?? string.Empty);
                };

                return dialog;
            };

            // ---------------------------
            // Text input
            // ---------------------------
            _definitions[DialogKey.TextInput] = data =>
            {
                // A default instance gives the title "Input", an empty message and an empty
                // starting value.
                var d = data as TextInputData ?? new TextInputData();

                var textBox = new System.Windows.Controls.TextBox
                {
                    Text = d.DefaultValue,
                    Margin = new Thickness(0, 8, 0, 0),
                    MinWidth = 300
                };

                var panel = new StackPanel
                {
                    Children =
        {
            new TextBlock
            {
                Text = d.Message,
                TextWrapping = TextWrapping.Wrap
            },
            textBox
        }
                };

                var dialog = new ContentDialog
                {
                    Title = BuildTitleWithIcon(SymbolRegular.TextGrammarSettings24, d.Title, 18),
                    PrimaryButtonText = "OK",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(d.DefaultValue),
                    Content = panel
                };

                // Re-evaluated on every edit, so OK tracks whether the box holds anything besides
                // whitespace.
                textBox.TextChanged += (_, _) =>
                {
                    dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(textBox.Text);
                };

                // Once the dialog is loaded, focus moves to the box and its text is selected, so
                // typing replaces the default value.
                dialog.Loaded += (_, _) =>
                {
                    textBox.Focus();
                    textBox.SelectAll();
                };

                // Stores the text only on a primary click, and does not trim it. The caller reads
                // d.Result after the dialog returns.
                dialog.ButtonClicked += (_, args) =>
                {
                    if (args.Button == ContentDialogButton.Primary)
                        d.Result = textBox.Text;
                };

                return dialog;
            };

            _definitions[DialogKey.SingleSelection] = data =>
            {
                // A default instance has no options, which produces an empty list with the primary
                // button disabled.
                var d = data as SingleSelectionData ?? new SingleSelectionData();

                // MaxHeight caps the list at 320 units, and the ListBox scrolls the items beyond
                // that.
                var listBox = new System.Windows.Controls.ListBox
                {
                    MinWidth = 460,
                    MaxHeight = 320,
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };

                // Each option becomes a ListBoxItem whose Tag carries the Id and whose content
                // stacks the bold title above an optional description.
                foreach (var option in d.Options)
                {
                    var content = new StackPanel();
                    content.Children.Add(new TextBlock
                    {
                        Text = option.Title,
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = FontWeights.SemiBold
                    });

                    // Blank descriptions are left out rather than adding an empty line.
                    if (!string.IsNullOrWhiteSpace(option.Description))
                    {
                        var descriptionBlock = new TextBlock
                        {
                            Text = option.Description,
                            Margin = new Thickness(0, 3, 0, 0),
                            FontSize = 11
                        };
                        content.Children.Add(descriptionBlock);
                    }

                    listBox.Items.Add(new System.Windows.Controls.ListBoxItem
                    {
                        Tag = option.Id,
                        Content = content,
                        Padding = new Thickness(10, 8, 10, 8),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    });
                }

                // Preselecting the first item means the primary button starts enabled whenever
                // there is at least one option.
                if (listBox.Items.Count > 0)
                    listBox.SelectedIndex = 0;

                var panel = new StackPanel
                {
                    Children =
        {
            new TextBlock
            {
                Text = d.Message,
                TextWrapping = TextWrapping.Wrap
            },
            listBox
        }
                };

                // IsPrimaryButtonEnabled is computed after the preselection above, so its initial
                // state reflects that selection.
                var dialog = new ContentDialog
                {
                    Title = BuildTitleWithIcon(SymbolRegular.List24, d.Title, 18),
                    PrimaryButtonText = d.PrimaryButtonText,
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    IsPrimaryButtonEnabled = listBox.SelectedItem != null,
                    Content = panel
                };

                // Keeps the primary button in step with whether any item is selected.
                listBox.SelectionChanged += (_, _) =>
                {
                    dialog.IsPrimaryButtonEnabled = listBox.SelectedItem != null;
                };

                dialog.Loaded += (_, _) =>
                {
                    listBox.Focus();
                };

                // On a primary click, the selected item's Tag is copied to Result; a Tag that is
                // not a string would yield null.
                dialog.ButtonClicked += (_, args) =>
                {
                    if (args.Button == ContentDialogButton.Primary &&
                        listBox.SelectedItem is System.Windows.Controls.ListBoxItem item)
                    {
                        d.Result = item.Tag as string;
                    }
                };

                return dialog;
            };

            _definitions[DialogKey.ConfirmationWithIcon] = data =>
            {
                // The fallback asks "Are you sure?" with Cancel as the default button, matching
                // the record's own defaults.
                var d = data as ConfirmationWithIconData ??
                        new ConfirmationWithIconData(
                            "Confirm",
                            "Are you sure?",
                            SymbolRegular.Question24,
                            "OK",
                            "Cancel",
                            ContentDialogButton.Close);

                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(d.Symbol, d.Title, 18),
                    PrimaryButtonText = d.PrimaryText,
                    CloseButtonText = d.CloseText,
                    DefaultButton = d.DefaultButton,
                    Content = d.Message
                };
            };

            _definitions[DialogKey.ConfirmationWithBullets] = data =>
            {
                // The fallback has an empty bullet list, so the body shows only the intro text,
                // and its default button is Primary.
                var d = data as ConfirmationWithBulletsData ??
                        new ConfirmationWithBulletsData(
                            "Confirm",
                            "Are you sure?",
                            Array.Empty<ConfirmationBullet>(),
                            SymbolRegular.QuestionCircle24,
                            "OK",
                            "Cancel",
                            ContentDialogButton.Primary);

                // The body comes from BuildBulletedContent, built from the intro and the bullets.
                return new ContentDialog
                {
                    Title = BuildTitleWithIcon(d.Symbol, d.Title, 18),
                    PrimaryButtonText = d.PrimaryText,
                    CloseButtonText = d.CloseText,
                    DefaultButton = d.DefaultButton,
                    Content = BuildBulletedContent(d.Intro, d.Bullets)
                };
            };
        }
    }
}
