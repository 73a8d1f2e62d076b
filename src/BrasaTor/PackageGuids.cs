/*
 * Holds the package GUID both as a string constant for attributes and as a parsed Guid.
 */
using System;

namespace BrasaTor
{
    internal sealed class PackageGuids
    {
        public const string BrasaTorString = "e56c385c-e014-4c3d-8e19-213762c96ff1";
        public static Guid BrasaTor = new Guid(BrasaTorString);
    }
}
