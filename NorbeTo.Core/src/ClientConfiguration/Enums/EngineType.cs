/*
 * Kinds of input-to-output conversion an engine performs. Unknown is -1, so ImageUpscale starts
 * the real values at 0.
 */
namespace NorbeTo.Core.ClientConfiguration.Enums;

public enum EngineType
{
    Unknown = -1,
    ImageUpscale,
    VideoToVideo,
    TextToImage,
    ImageToImage,
    ImageToVideo,
    TextToVideo,
    TextTo3D,
    ImageTo3D,
    Model3dToModel3d,
    ImageTo3dWorld,
    TextToAudio,
    AudioToAudio,
    AudioToText,
    AudioToVideo,
    VideoToAudio
}
