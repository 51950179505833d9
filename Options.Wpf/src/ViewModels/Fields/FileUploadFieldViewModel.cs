/*
 * Models a file-picker field that holds a list of chosen paths, capped at MaxFiles when browsing.
 * Each change to the list is raised as a change of Files, so the panel re-evaluates its conditions
 * and reports new values.
 */
using Options.Wpf.Definitions.Fields;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Options.Wpf.ViewModels.Fields;

public sealed class FileUploadFieldViewModel : FieldViewModel
{
    public ObservableCollection<string> Files { get; } = new();

    public int MaxFiles { get; }

    public ICommand BrowseCommand { get; }

    public FileUploadFieldViewModel(FileUploadFieldDefinition definition)
        : base(definition.Key, definition.Label, definition.Description, definition.IsRequired)
    {
        MaxFiles = definition.MaxFiles;

        Files.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Files));
        };

        // Defaults are added without the cap or a duplicate check.
        if (definition.DefaultValue != null)
        {
            foreach (string file in definition.DefaultValue)
            {
                Files.Add(file);
            }
        }

        BrowseCommand = new RelayCommand(_ => Browse(definition));
    }

    private void Browse(FileUploadFieldDefinition definition)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = MaxFiles > 1,
            Filter = BuildFilter(definition.AllowedExtensions)
        };

        if (dlg.ShowDialog() != true)
            return;

        // Adds the picked files in order until the cap is reached and skips exact duplicates; with
        // MaxFiles 3, two files present and four picked, only the first new file is added.
        foreach (string file in dlg.FileNames)
        {
            if (Files.Count >= MaxFiles)
                break;

            if (!Files.Contains(file))
                Files.Add(file);
        }
    }

    private static string BuildFilter(IReadOnlyList<string>? exts)
    {
        if (exts == null || exts.Count == 0)
            return "All files (*.*)|*.*";

        // Each extension is prefixed with an asterisk, so [".png", ".jpg"] gives *.png;*.jpg as
        // the supported entry, followed by an all-files entry.
        var patterns = string.Join(";", exts.Select(e => "*" + e));
        return $"Supported files ({patterns})|{patterns}|All files (*.*)|*.*";
    }

    public override object? GetValue()
    {
        if (Files == null || Files.Count == 0)
            return null;

        // Returns a copy, or null when the list is empty, so the panel leaves the key out of its
        // arguments.
        return Files.ToList();
    }

}
