using System;
using System.IO;
using Xunit;

// The tests share process-wide state: the application-data folder and AdvancedOptions.Instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaTor.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Points the application-data folder, where chat.db and the settings live, at a new empty
        /// folder (on Linux .NET reads it from XDG_CONFIG_HOME).
        /// </summary>
        public static void UseFreshAppData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "brasator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
    }
}
