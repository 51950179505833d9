using Serilog;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// The painter's diagnostic log: writes to the app's log only while Enabled (the view's
/// PainterDebugEnabled); the lazy forms build their text only then.
/// </summary>
internal static class PainterDebug
{
    public static bool Enabled { get; set; }

    public static void Write(string message)
    {
        if (Enabled)
        {
            Log.Debug("{PainterMessage}", message);
        }
    }

    public static void Write(Func<string> message)
    {
        if (Enabled)
        {
            Log.Debug("{PainterMessage}", message());
        }
    }

    public static void WriteVerbose(string message)
    {
        if (Enabled)
        {
            Log.Verbose("{PainterMessage}", message);
        }
    }

    public static void WriteVerbose(Func<string> message)
    {
        if (Enabled)
        {
            Log.Verbose("{PainterMessage}", message());
        }
    }
}
