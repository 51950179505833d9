using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NorbeTo.Revit.Common;

namespace NorbeTo.Revit.Shared.Commands
{
    /// <summary>"Send View": sends the active view to RalroVel as the prompt image.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class SendViewCommand : IExternalCommand
    {
        internal const string NotReachedMessage = "Could not reach RalroVel. Please open RalroVel and try again.";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var bitmap = ActiveViewExporter.Export(commandData.Application.ActiveUIDocument.Document);
                if (new PipeService().ExportToPipe(bitmap))
                    return Result.Succeeded;

                message = NotReachedMessage;
                return Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
