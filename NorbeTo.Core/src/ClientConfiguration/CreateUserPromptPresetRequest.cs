/*
 * Input for creating a prompt preset; the content reuses the add request's length limit, while the
 * name may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace NorbeTo.Core.ClientConfiguration;

public class CreateUserPromptPresetRequest
{
    [MaxLength(32)]
    public string? Name { get; set; }
        
    [MaxLength(AddUserPromptPresetRequest.MaxContentLength)]
    public required string Content { get; set; }
        
    public byte[]? ThumbnailBytes { get; set; }
        
    public string? Description { get; set; }
}
