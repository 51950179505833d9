/*
 * Explicit values 18 to 32, with Best lowest and Low highest; the default 0 matches no member.
 */
namespace NorbeTo.Domain;

public enum VideoQuality
{    
    Best = 18,
    Good = 23,
    Average = 28,
    Low = 32
}
