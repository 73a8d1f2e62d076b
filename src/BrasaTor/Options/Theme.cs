/*
 * Theme choice: automatic selection, or a fixed dark or light theme.
 */
namespace BrasaTor.Options
{
    public enum Theme
    {
        Automatic,
        Dark,
        Light
    }
}
