namespace DraneRia.Tests
{
    /// <summary>
    /// Mono keeps HKEY_LOCAL_MACHINE in files under MONO_REGISTRY_PATH, read once per process at the
    /// first use: this points it at a folder of this run before any test code runs.
    /// </summary>
    internal static class TestRegistryStore
    {
        public static readonly string StorePath = Path.Combine(Path.GetTempPath(), "dorrarel-test-registry-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", StorePath);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a method the module runs once when it loads (net48 lacks the attribute).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
