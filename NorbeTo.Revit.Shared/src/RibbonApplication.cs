using System;
using Autodesk.Revit.UI;
using NorbeTo.Revit.Shared.Commands;

namespace NorbeTo.Revit.Shared
{
    /// <summary>
    /// The plug-in's start (named in the .addin manifest): adds the RalroVel buttons to the Add-Ins
    /// tab and keeps their icons in step with Revit's theme while Revit runs.
    /// </summary>
    public class RibbonApplication : IExternalApplication
    {
        private readonly ThemedRibbonIconManager _icons = new ThemedRibbonIconManager();

        public Result OnStartup(UIControlledApplication application)
        {
            var panel = application.CreateRibbonPanel("RalroVel");
            AddButton(panel, "SendView", "Send View", typeof(SendViewCommand),
                "Send the current view to RalroVel to create realistic visualizations and animations.");
            AddButton(panel, "InstantRender", "Instant Render", typeof(InstantRenderCommand),
                "Generate an instant AI render of the current view with a single click.");
            AddButton(panel, "RecordWindow", "Record Window", typeof(RecordWindowCommand),
                "Start recording the entire window in RalroVel.");
            AddButton(panel, "Settings", "Settings", typeof(SettingsCommand),
                "Set the prompt and choose the default AI engine used for Instant Render.");

            _icons.Start(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            _icons.Stop(application);
            return Result.Succeeded;
        }

        private void AddButton(RibbonPanel panel, string iconName, string text, Type command, string toolTip)
        {
            var data = new PushButtonData(iconName, text, command.Assembly.Location, command.FullName)
            {
                ToolTip = toolTip
            };
            _icons.Add((PushButton)panel.AddItem(data), iconName);
        }
    }
}
