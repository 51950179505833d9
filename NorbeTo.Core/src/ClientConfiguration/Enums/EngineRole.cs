/*
 * Lists engine roles, each with a display label in Description and most with an ItemIconKey.
 * Unknown is -1, so ImageEditor is 0 and later roles count up from there.
 */
using System.ComponentModel;

namespace NorbeTo.Core.ClientConfiguration.Enums;

public enum EngineRole
{
    /// <summary>
    /// Unknown carries a label but no icon key.
    /// </summary>
    [Description("Unknown")]
    Unknown = -1,
    [Description("Image Editor"), ItemIconKey("ImageEdit20")]
    ImageEditor,
    [Description("Image Creator"), ItemIconKey("ImageAdd24")]
    ImageCreator,
    [Description("Image Upscaler"), ItemIconKey("ArrowMaximize32")]
    ImageUpscaler,
    [Description("Image Tool"), ItemIconKey("ImageMultiple24")]
    ImageTool,
    [Description("Video Creator"), ItemIconKey("VideoAdd24")]
    VideoCreator,
    [Description("Video Upscaler"), ItemIconKey("ResizeVideo24")]
    VideoUpscaler,
    [Description("Video Extend"), ItemIconKey("VideoSwitch24")]
    VideoExtend,
    [Description("Video Tool"), ItemIconKey("VideoSync20")]
    VideoTool,
    /// <summary>
    /// Shares its icon key with VideoTool, so both roles map to the same icon.
    /// </summary>
    [Description("Video Editor"), ItemIconKey("VideoSync20")]
    VideoEditor,
    [Description("Audio Creator"), ItemIconKey("Speaker232")]
    AudioCreator,
    [Description("3D Model Creator"), ItemIconKey("Cube32")]
    Model3dCreator,
    [Description("3D World Creator"), ItemIconKey("GlobeSurface24")]
    World3dCreator,
    /// <summary>
    /// The training roles have no icon of their own and show the default one.
    /// </summary>
    [Description("Image Training")]
    ImageTraining,
    [Description("Training Trigger")]
    TrainingTrigger,
    [Description("Training Data Input")]
    TrainingDataInput
}
