namespace KeystrokeCounter.Windows;

// The part of App that needs no WinUI, so the services also build and run without it.
public partial class App
{
    /// <summary>
    /// The app's folder under the user's local application data, created when missing.
    /// </summary>
    public static string GetLocalDataPath()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KeystrokeCounter");
        Directory.CreateDirectory(path);
        return path;
    }
}
