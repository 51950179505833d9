// Stand-in for Autodesk.Revit.UI (Revit 2024+ RevitAPIUI.dll): the add-in interfaces, the ribbon
// (panels and push buttons with their images) and the UI theme with its change event. The host
// itself (the ribbon's drawing, the dialogs) is not rebuilt: a host program (such as the example)
// creates these objects and runs the plug-in through them.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public enum UITheme
    {
        Light,
        Dark
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        /// <summary>Adds a panel to the Add-Ins tab.</summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels()
        {
            return new List<RibbonPanel>(_panels);
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(PushButtonData itemData)
        {
            var button = new PushButton(itemData);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems()
        {
            return _items.AsReadOnly();
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; protected set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        // Held untyped so that the ribbon's classes load where WPF is absent (Mono): only setting
        // or reading the image needs WPF's PresentationCore.
        private object _largeImage;

        public ImageSource LargeImage
        {
            get { return (ImageSource)_largeImage; }
            set { _largeImage = value; }
        }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs
    {
    }
}
