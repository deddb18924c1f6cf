using System.Runtime.CompilerServices;

namespace Costura
{
    /// <summary>
    /// Attaches the assembly loader when the module loads.
    /// </summary>
    static class ModuleInitializer
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}
