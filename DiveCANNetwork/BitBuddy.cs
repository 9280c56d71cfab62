using System;

/// <summary>
/// Summary description for BitBuddy
/// </summary>
public class BitBuddy
{
	public BitBuddy()
	{
	}

    /// <summary>
    /// Converts supplied bytes into UInt 
    /// </summary>
    /// <param name="target"></param>
    /// <param name="index"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static UInt32 ToUint(byte[] target, int index, int length)
    {

        // The bytes are read big-endian and placed at the right end of a zeroed buffer, so shorter
        // values are zero-padded on the left. For example, 01 02 with length 2 becomes 00 00 01
        // 02.
        byte[] buffer;
        if(length <= 4)
        {
            buffer = new byte[4];
        }
        else
        {
            buffer = new byte[8];
        }

        Array.Copy(target, index, buffer, buffer.Length - length, length);

        // The reverse turns the big-endian bytes into the little-endian order BitConverter reads
        // on a little-endian machine. 00 00 01 02 reversed gives 258. A length of 0 copies nothing
        // and returns 0.
        if(length <= 4)
        {
            Array.Reverse(buffer);
            return BitConverter.ToUInt32(buffer, 0);
        }
        else
        {
            //This shouldn't really happen, but if data doesn't fit in the UInt then we set our return value to 0x5
            //We don't want to error out completly, just return a wrong value 
            return 5;
        }
    }

    /// <summary>
    /// Converts supplied bytes into Int 
    /// </summary>
    /// <param name="target"></param>
    /// <param name="index"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static int ToInt(byte[] target, int index, int length)
    {
        // Same layout rules as ToUint. A value shorter than 4 bytes is zero-padded, never
        // sign-extended, so FF with length 1 gives 255, not -1. Only a full 4-byte value with its
        // top bit set comes out negative.
        byte[] buffer;
        if (length <= 4)
        {
            buffer = new byte[4];
        }
        else
        {
            buffer = new byte[8];
        }

        Array.Copy(target, index, buffer, buffer.Length - length, length);
        if (length <= 4)
        {
            Array.Reverse(buffer);
            return BitConverter.ToInt32(buffer, 0);
        }
        else
        {
            //This shouldn't really happen, but if data doesn't fit in the Int then we set our return value to 0x5
            //We don't want to error out completly, just return a wrong value 
            return 5;
        }
    }


    /// <summary>
    /// Returns the number of bytes required to represent the number
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static int ByteLength(UInt32 value)
    {
        // Dividing by a decimal keeps the fraction so Ceiling rounds up. 0 gives 0 bytes, 0xFF
        // gives 1, and 0x100 (9 bits) gives 2.
        return (int)Math.Ceiling(BitLength(value) / 8M);
    }


    /// <summary>
    /// Returns the number of bits required to represent theh largest integer int the number
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static int BitLength(UInt32 value)
    {
        // Counts the shifts until the value reaches zero. 0 gives 0 and 5 (101) gives 3.
        int count = 0;
        while(value > 0)
        {
            count++;
            value >>= 1;
		}
		return count;
	}

    /// <summary>
    /// Return the value represented by bits offset offset through offset + count. Max bits to return is 3
    /// </summary>
    /// <param name="b"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public static int GetBits3(byte b, int offset, int count)
    {
        // For example, b = 10110100, offset 2, count 3: shifting gives 101101 and the mask 111
        // leaves 101, which is 5.
        return (b >> offset) & ((1 << count) - 1);
    }
    
    /// <summary>
    /// Returns a stringified version of the data
    /// </summary>
    /// <param name="target"></param>
    /// <returns></returns>
    public static string ShowBits(byte[] target)
    {
        // Each byte is followed by a space, including the last one. An empty array gives an empty
        // string.
        int count = target.Length;
        string sRet = "";
        for (int i = 0; i < count; i++)
        {
            sRet += ShowBits(target[i]) + " ";
        }
        return sRet;

    }

    /// <summary>
    /// Returns a stringified version of the data
    /// </summary>
    /// <param name="target"></param>
    /// <returns>A bit representation of the data ("01011011") </returns>
    public static string ShowBits(byte target)
    {
        int pointer;
        string sRet = "";
        // The mask walks from 128 down to 1, so the most significant bit is written first. 0x5B
        // gives "01011011".
        for (pointer = 128; pointer > 0; pointer /= 2)
        {
            if ((target & pointer) != 0)
            {
                sRet += "1";
            }
            if ((target & pointer) == 0)
            {
                sRet += "0";
            }
        }
        return sRet;
    }
}
