namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a method that the runtime calls when the module loads; .NET Framework 4.8 does not
    /// declare this attribute, so the compiler takes the project's own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
