// Stand-ins for the per-monitor DPI members of net48's Windows Forms that Mono's
// System.Windows.Forms lacks (Control.DeviceDpi, Control.LogicalToDeviceUnits, Form.DpiChanged):
// compiled against the reference assemblies, a call to them ends in MissingMethodException under
// Mono. Each class that calls them gets members of the same name that hide them and read the
// screen's DPI from GDI+; Mono never moves a window between monitors, so DpiChanged is not raised.
using System.Runtime.InteropServices;

namespace Toolkit720;

internal static class MonoDpi
{
    /// <summary>The screen's horizontal DPI, read once; 96 where GDI+ cannot tell.</summary>
    public static readonly int Screen = Read();

    private static int Read()
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return graphics.DpiX > 0 ? (int)Math.Round(graphics.DpiX) : 96;
        }
        catch (Exception error) when (error is ArgumentException or ExternalException or DllNotFoundException or EntryPointNotFoundException)
        {
            return 96;
        }
    }

    /// <summary>Scales a size given at 96 DPI, rounding as Windows Forms does.</summary>
    public static int Scale(int value) => (int)Math.Round(value * Screen / 96.0, MidpointRounding.AwayFromZero);
}

internal sealed partial class MainForm
{
    private new int DeviceDpi => MonoDpi.Screen;
    private new int LogicalToDeviceUnits(int value) => MonoDpi.Scale(value);
    private new event EventHandler? DpiChanged;
}

internal sealed partial class MonitorStatusStrip
{
    private new int DeviceDpi => MonoDpi.Screen;
    public new int LogicalToDeviceUnits(int value) => MonoDpi.Scale(value);
}

internal sealed partial class MonitorNetworkMap
{
    private new int DeviceDpi => MonoDpi.Screen;
    public new int LogicalToDeviceUnits(int value) => MonoDpi.Scale(value);
}

internal sealed partial class MonitorButton
{
    private new int LogicalToDeviceUnits(int value) => MonoDpi.Scale(value);
}
