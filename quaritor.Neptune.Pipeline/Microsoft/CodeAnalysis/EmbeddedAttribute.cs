/*
 * Declares an empty sealed attribute type usable as a marker in Microsoft.CodeAnalysis.
 */
using System;

namespace Microsoft.CodeAnalysis
{
#pragma warning disable CS0436 // Type conflicts with imported type
#pragma warning restore CS0436 // Type conflicts with imported type
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
