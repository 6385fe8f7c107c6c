namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

using System;
using System.Runtime.CompilerServices;

class AutoInitialize
{
    /// <summary>
    /// Runs when the module loads, before any other code in it, so the base directory is set before
    /// the Windows App SDK is first touched.
    /// </summary>
    [ModuleInitializer]
    internal static void AccessWindowsAppSDK()
    {
        // The runtime is looked up next to the app binaries rather than in an installed package.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

        // MUST call any Windows App SDK Bootstrap or other Windows App SDK API that loads Windows App SDK here.
        // This ensures that the redirection dll is loaded before the Windows App SDK framework and main packages.

        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
