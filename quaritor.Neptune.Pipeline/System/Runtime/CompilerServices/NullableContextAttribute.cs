/*
 * Declares an internal attribute for a default nullability setting on types, methods and
 * delegates; its constructor takes a byte and keeps nothing.
 */
using System;

namespace System.Runtime.CompilerServices
{
#pragma warning disable CS0436 // Type conflicts with imported type
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute {
        public NullableContextAttribute(byte b) {}
    }
}
