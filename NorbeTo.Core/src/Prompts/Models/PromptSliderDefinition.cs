/*
 * Holds slider bounds, step and default value, and judges whether together they form a usable
 * range.
 */
namespace NorbeTo.Core.Prompts.Models;

public sealed record PromptSliderDefinition(double Min, double Max, double Step, double DefaultValue)
{
    /// <summary>
    /// Non-finite values fail, as does a span that overflows; e.g. (0, 10, 20, 5) fails because
    /// step 20 exceeds span 10.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(Min) &&
        double.IsFinite(Max) &&
        double.IsFinite(Step) &&
        double.IsFinite(DefaultValue) &&
        double.IsFinite(Max - Min) &&
        Min < Max &&
        Step > 0 &&
        Step <= Max - Min &&
        DefaultValue >= Min &&
        DefaultValue <= Max;
}
