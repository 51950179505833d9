/*
 * Turns a NodeIcon and an element into the string stored under that icon's resource key, found in
 * the element's resource scope. When the binding parameter is "Visibility", it returns the icon's
 * visibility instead. The first value picks the icon, and any non-NodeIcon value counts as None.
 * The second value supplies the element that TryFindResource searches from. GetResourceKey holds
 * the fixed icon-to-key table that Convert relies on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using NodeEditor.Wpf.Enums;

namespace NodeEditor.Converters
{
    public class IconResourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two bound values yield an empty string, even in the Visibility mode.
            if (values.Length < 2)
                return string.Empty;
            
            var icon = values[0] is NodeIcon explicitIcon ? explicitIcon : NodeIcon.None;
            var element = values[1] as FrameworkElement;

            // The Visibility mode looks only at the icon, so it gives a result even while the
            // element value is null.
            if (parameter as string == "Visibility")
                return icon == NodeIcon.None ? Visibility.Collapsed : Visibility.Visible;
            
            if (icon == NodeIcon.None || element == null)
                return string.Empty;

            var resourceKey = GetResourceKey(icon);
            // A missing resource and a resource that is not a string both come back as an empty
            // string.
            return element.TryFindResource(resourceKey) as string ?? string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each key is "Icon" followed by the enum member name exactly as written, so Model3d gives
        /// "IconModel3d". A NodeIcon value with no arm here throws ArgumentOutOfRangeException;
        /// this includes None, which Convert avoids by returning early.
        /// </summary>
        private static string GetResourceKey(NodeIcon icon) => icon switch
        {
            NodeIcon.Incognito => "IconIncognito",
            NodeIcon.Model3d => "IconModel3d",
            NodeIcon.World3d => "IconWorld3d",
            NodeIcon.Image => "IconImage",
            NodeIcon.Delete => "IconDelete",
            NodeIcon.CloudOff => "IconCloudOff",
            NodeIcon.Favorite => "IconFavorite",
            NodeIcon.Info => "IconInfo",
            NodeIcon.Menu => "IconMenu",
            NodeIcon.Play => "IconPlay",
            NodeIcon.Refresh => "IconRefresh",
            NodeIcon.Remove => "IconRemove",
            NodeIcon.Save => "IconSave",
            NodeIcon.Settings => "IconSettings",
            NodeIcon.Warning => "IconWarning",
            NodeIcon.Brush => "IconBrush",
            NodeIcon.Converting => "IconConverting",
            NodeIcon.Undefined => "IconUndefined",
            NodeIcon.FubuccioSmiley => "IconFubuccioSmiley",
            NodeIcon.Video => "IconVideo",
            NodeIcon.Audio => "IconAudio",
            NodeIcon.VideoCameraBack => "IconVideoCameraBack",
            NodeIcon.Text => "IconText",
            NodeIcon.Media => "IconMedia",
            NodeIcon.Visual3d => "IconVisual3d",
            NodeIcon.Photo => "IconPhoto",
            NodeIcon.Code3d => "IconCode3d",
            NodeIcon.RobotAssistant => "IconRobotAssistant",
            NodeIcon.GhostSmiley => "IconGhostSmiley",
            NodeIcon.Cancel => "IconCancel",
            NodeIcon.Featured => "IconFeatured",
            NodeIcon.CheckBioHazard => "IconCheckBioHazard",
            NodeIcon.image_off => "Iconimage_off",
            NodeIcon.database_off => "Icondatabase_off",
            _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null)
        };
    }
}
