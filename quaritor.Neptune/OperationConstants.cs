/*
 * Defines byte-sized action codes, signed progress states and a time constant for operations.
 */
using System;

namespace quaritor.Neptune
{
    /*
     * ENUMS
     * ActionType
     * -0 - none 
     * -1 - get
     * -2 - commit
     * -3 - delete
     *
     * ProgressType
     * -None
     * -Started
     * -Progress
     * -Completed
     * -Error
     */
    
    public enum ActionType : byte
    {
        None = 0,
        Get = 1,
        Commit = 2,
        Delete = 3,
    }

    /// <summary>
    /// Completed (3) is the highest state and Error is -1, below None, so a test such as state &gt;
    /// None is false for Error.
    /// </summary>
    public enum ProgressType : int
    {
        None = 0,
        Started = 1,
        Progress = 2,
        Completed = 3,
        Error = -1,
    }

    public class OperationConstants
    {
        public const long MIN_UNIX_TIME = -1;

        public OperationConstants()
        {
        }
    }
}
