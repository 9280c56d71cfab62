/*
 * Three checks on the bytes gathered so far; each returns true to keep going and false once its
 * end condition is met.
 */
namespace QUARAREL.Device.Communication.Core.DeviceCommunication.Communicator;

public static class TransferToDeviceCompleteUtils
{
    public static bool WhileTotalBytesLessThanMemSize(byte[] bytes, uint memSize)
    {
        return bytes.Length < memSize;
    }

    public static bool WhileForEndOfCompressedData(byte[] bytes)
    {
        int length = bytes.Length;

        // An empty array counts as unfinished; otherwise the data ends once its last byte is zero.
        return length == 0 || bytes[length - 1] != 0;
    }

    public static bool WhileForFinalRecord(byte[] bytes)
    {
        int length = bytes.Length;

        // Only each record's first byte is checked, so 0xFD at offset 32 of 64 bytes gives false.
        for (int i = 0; i < length; i += 32)
        {
            byte value = bytes[i];

            if (value == 0xFF || value == 0xFD)
            {
                return false;
            }
        }

        return true;
    }
}
