namespace SoundManager.WinUI;

/// <summary>
/// The entry point that the WinUI XAML compiler generates from App.xaml on Windows.
/// </summary>
public partial class App
{
    [STAThread]
    private static void Main(string[] args) => Microsoft.UI.Xaml.Application.Start(_ => new App());
}
