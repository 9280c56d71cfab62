/*
 * Declares an internal, empty, sealed marker attribute in the compiler-services namespace.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
