/*
 * Declares the type the C# compiler needs to emit init-only setters on frameworks that lack it.
 */
namespace System.Runtime.CompilerServices
{
    public class IsExternalInit
    {
    }
}
