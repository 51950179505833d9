/*
 * Kinds of prompt parameter controls, from options to sliders and checklists.
 */
namespace NorbeTo.Core.Prompts.Models;

public enum PromptParameterType
{
    Option,
    NumberList,
    ItemList,
    Ral,
    IconsItemList,
    Slider,
    IconsCheckList
}
