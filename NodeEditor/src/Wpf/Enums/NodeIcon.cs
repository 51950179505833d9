namespace NodeEditor.Wpf.Enums
{
    /// <summary>
    /// Icons shown on nodes and ports; each one is drawn from the "Icon" + name string resource.
    /// </summary>
    public enum NodeIcon
    {
        None,
        Undefined,
        Image,
        Incognito,
        Model3d,
        World3d,
        Delete,
        CloudOff,
        Favorite,
        Info,
        Menu,
        Play,
        Refresh,
        Remove,
        Save,
        Settings,
        Warning,
        Brush,
        Converting,
        FubuccioSmiley,
        Video,
        Audio,
        VideoCameraBack,
        Text,
        Media,
        Visual3d,
        Photo,
        Code3d,
        RobotAssistant,
        GhostSmiley,
        Cancel,
        Featured,
        CheckBioHazard,
        image_off,
        database_off
    }
}
