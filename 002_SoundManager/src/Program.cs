using ObjCRuntime;
using UIKit;

namespace SoundManager;

public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        // Null keeps the default UIApplication class; AppDelegate receives startup callbacks.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
