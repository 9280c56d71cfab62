/*
 * Marker attribute: BatchFactory leaves marked properties out of slicing, copying and merging.
 */
using System;

namespace quaritor.Neptune.Pipeline
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BatchIgnoreAttribute : Attribute
    {
         
    }
}
