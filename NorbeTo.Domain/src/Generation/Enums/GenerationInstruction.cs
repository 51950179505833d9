/*
 * Two-value enum; ArrowWithText is 0 and so the default, ReferenceImage is 1.
 */
namespace NorbeTo.Domain.Generation.Enums;

public enum GenerationInstruction
{    
    ArrowWithText,    
    ReferenceImage,    
}
