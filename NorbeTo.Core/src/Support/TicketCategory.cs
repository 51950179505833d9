/*
 * Lists the categories a support ticket can be filed under. Each value carries a display text
 * through Description and an icon key through ItemIconKey.
 */
using NorbeTo.Core.ClientConfiguration.Enums;
using System.ComponentModel;

namespace NorbeTo.Core.Support
{
    public enum TicketCategory
    {
        /// <summary>
        /// nameof yields only the member name, for example "Money16", so the key is a plain string
        /// whose spelling the compiler checks against Icons.
        /// </summary>
        [Description("Order"), ItemIconKey(nameof(Icons.Money16))]
        Order,

        [Description("App bug"), ItemIconKey(nameof(Icons.Bug16))]
        Bug,

        [Description("Feature request"), ItemIconKey(nameof(Icons.SlideAdd16))]
        FeatureRequest,

        [Description("App improvement"), ItemIconKey(nameof(Icons.WindowWrench16))]
        Improvement,

        [Description("Collaboration"), ItemIconKey(nameof(Icons.Handshake20))]
        Collaboration,

        [Description("How to question"), ItemIconKey(nameof(Icons.ChatHelp20))]
        HowToQuestion,

        [Description("Company demo request"), ItemIconKey(nameof(Icons.PeopleCall20))]
        RequestDemo,

        [Description("Other"), ItemIconKey(nameof(Icons.QuestionCircle32))]
        Other
    }
}
