/*
 * The two UI themes, light and dark.
 */
namespace SoundManager
{
    public enum ThemeType
    {
        Light,
        Dark
    }
}
