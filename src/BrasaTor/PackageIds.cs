/*
 * Holds the integer command ID named LaunchVelvelin as a compile-time constant.
 */
namespace BrasaTor
{
    internal sealed class PackageIds
    {
        public const int LaunchVelvelin = 0x100;
    }
}
