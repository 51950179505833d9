/*
 * Abstract metadata base for System.Text.Json polymorphism: a "$type" property holding "Video" or
 * "Model3d" selects the derived record when serializing and deserializing.
 */
using System.Text.Json.Serialization;

namespace NorbeTo.Domain;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(VideoMetadata), "Video")]
[JsonDerivedType(typeof(Model3dMetadata), "Model3d")]
public abstract record MediaMetadata
{
}

public sealed record VideoMetadata(
    double DurationSeconds,
    double Fps
) : MediaMetadata;

public sealed record Model3dMetadata(
    long Vertices
) : MediaMetadata;
