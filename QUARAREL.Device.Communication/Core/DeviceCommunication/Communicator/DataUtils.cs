namespace QUARAREL.Device.Communication.Core.DeviceCommunication.Communicator;

public static class DataUtils
{
    public static byte[] TrimTrailingEmptyRecords(byte[] bytes)
    {
        // Walks 32-byte records from the end, keeping everything up to the last record with a
        // nonzero byte; a shorter record left at the front is checked last. Example: 96 bytes whose
        // last 64 are zero gives 32 bytes; all zeros gives an empty array.
        for (var i = bytes.Length - 32; i > -32; i -= 32)
        {
            if (!bytes.Skip(i).Take(32).ToArray().All(b => b == 0))
            {
                return bytes.Take(i + 32).ToArray();
            }
        }
        return [];
    }
}
