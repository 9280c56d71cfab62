/*
 * Data-free marker attribute, allowed on any kind of target by default.
 */
using System;

namespace quaritor.Neptune.Pipeline
{
    public class PostBatchBehaviourAttribute : Attribute
    {
        
    }
}
