/// <summary>
/// Offers one static method whose body is empty, so calling it has no effect.
/// </summary>
public class MacWindowPinner
{
    public static void ToggleMainWindowAlwaysOnTop()
    {
    }
}
