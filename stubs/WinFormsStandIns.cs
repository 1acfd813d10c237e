// Stand-in: the members of .NET's Windows Forms that the agent's forms use and Mono's
// System.Windows.Forms (which runs the forms on Linux, see shared/NOTES.md) lacks.
// Only the called members, each doing what Mono can do.
global using static System.Windows.Forms.ControlDpiStandIn;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public enum HighDpiMode
{
    SystemAware,
}

public static class WinFormsStandIns
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox textBox)
    {
        /// <summary>Kept with the box; Mono's TextBox has no way to draw it.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
            set => Placeholders.AddOrUpdate(textBox, value);
        }
    }

    extension(Application)
    {
        /// <summary>Mono's WinForms has no DPI modes, so the mode is never applied.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

/// <summary>Found by an unqualified <c>DeviceDpi</c> inside a form: the screen's DPI.</summary>
public static class ControlDpiStandIn
{
    public static int DeviceDpi
    {
        get
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
    }
}
