/*
 * Declares an internal attribute for nullability metadata on classes, members, parameters, return
 * values and generic parameters; its byte constructors accept values but store nothing.
 */
using System;

namespace System.Runtime.CompilerServices
{
#pragma warning disable CS0436 // Type conflicts with imported type
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute {
        public NullableAttribute(byte b) {}

        public NullableAttribute(byte[] b) {}
    }
}
