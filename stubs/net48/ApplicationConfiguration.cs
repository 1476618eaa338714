// Stand-in for the ApplicationConfiguration class that the .NET 6+ Windows Forms build generates.
namespace Toolkit720;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
