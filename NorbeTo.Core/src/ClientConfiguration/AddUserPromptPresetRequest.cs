/*
 * Input for adding a prompt preset, with data-annotation limits of 32 characters for the name, 512
 * for the description and MaxContentLength for the content.
 */
using System.ComponentModel.DataAnnotations;

namespace NorbeTo.Core.ClientConfiguration;

public class AddUserPromptPresetRequest
{
    public byte[]? ThumbnailBytes { get; set; }

    [Required]
    [MaxLength(32)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [MaxLength(MaxContentLength)]
    public string Content { get; set; } = string.Empty;
    
    [MaxLength(512)]
    public string? Description { get; set; }

    /// <summary>
    /// Also referenced by the create request, so both share the same 20,000-character limit.
    /// </summary>
    public const int MaxContentLength = 20_000;
}
