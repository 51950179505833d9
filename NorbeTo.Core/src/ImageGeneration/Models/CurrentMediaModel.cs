using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Domain;

namespace NorbeTo.Core.ImageGeneration.Models;

// Holds generated media state seen by active editor views.
public sealed partial class CurrentMediaModel : ObservableObject
{
    // Defines the active media file, may be modified to temporary file
    public required string LocalPath { get; set; }

    // Identifies the node associated with this media entity.
    public required Guid NodeId { get; set; }

    // Classifies the media as image or video for editor branching.
    public required MediaKind MediaKind { get; set; }

    // Stores the public media URL when the media is shared.
    public string? ShareUrl { get; set; }

    // Stores the media width for editor resizing and type validation.
    public int? Width { get; set; }

    // Stores the media height for editor validation.
    public int? Height { get; set; }

    // Stores the video frame rate for frame-step operations.
    public double? Fps { get; set; }

    // Stores eventual video duration in seconds.
    [ObservableProperty] private double? _durationSeconds;
}
