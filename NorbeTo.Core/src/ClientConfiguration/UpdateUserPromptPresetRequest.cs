/*
 * Add-preset fields plus the preset's ID and a flag for dropping its thumbnail.
 */
using System.ComponentModel.DataAnnotations;

namespace NorbeTo.Core.ClientConfiguration;

public sealed class UpdateUserPromptPresetRequest : AddUserPromptPresetRequest
{
    [Required]
    public Guid Id { get; set; }

    public bool RemoveThumbnail { get; set; }
}
