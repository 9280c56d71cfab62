/*
 * Frames byte streams with SLIP: Encode replaces each reserved END or ESC byte with a two-byte
 * escape and appends a closing END, and Decode undoes the escapes and returns the first complete
 * frame. For any non-empty array, Decode(Encode(x)) gives back x. Neither method keeps state.
 */
using System;

namespace DiveCANNetwork.SLIP
{
    public class SLIPUtil
    {
        //Decoded form values
        private const int END = 0xc0;
        /// <summary>
        /// ESC announces that the next byte is ESC_END or ESC_ESC, standing in for a literal END or
        /// ESC.
        /// </summary>
        private const int ESC = 0xdb;
        private const int ESC_END = 0xdc;
        private const int ESC_ESC = 0xdd;
            
        /// <summary>
        /// Performs SLIP encoding 
        /// </summary>
        /// <param name="data"></param>
        /// <returns>SLIP encoded data</returns>
        public static byte[] Encode(byte[] data)
        {


            // In the worst case every byte is escaped to two bytes plus the closing END, so 2n+1
            // always fits; the array is trimmed to the used count afterwards.
            byte[] ret = new byte[(data.Length * 2) + 1];
            int n = 0;
            for(int i = 0; i < data.Length; i++)
            {
                switch(data[i])
                {
                    case END:
                        // Example: {0x01, 0xC0} encodes to {0x01, 0xDB, 0xDC, 0xC0}.
                        ret[n++] = ESC;
                        ret[n++] = ESC_END;
                        break;
                    case ESC:
                        ret[n++] = ESC;
                        ret[n++] = ESC_ESC;
                        break;
                    default:
                        ret[n++] = data[i];
                        break;
                }
            }
            ret[n++] = END;
            Array.Resize<byte>(ref ret, n);
            return ret;
        }


        /// <summary>
        /// Performs SLIP decoding 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] Decode(byte[] data)
        {

            // Validate the incoming arguments
            if (data == null || data.Length < 1)
            {
               return null;
            }

            byte[] returnVal = new Byte[data.Length];
            int index = 0;

            for (int i = 0; i < data.Length; i++)
            {
                Byte value = data[i];
                switch (value)
                {
                    case END:
                        // END bytes seen before any data are skipped, which drops leading ENDs and
                        // empty frames; an empty payload, encoded as a lone END, therefore decodes
                        // to null.
                        if (index > 0)
                        {
                            Array.Resize<byte>(ref returnVal, index);
                            return returnVal;
                        }
                        break;
                    case ESC:
                        i++;
                        if (i == data.Length)
                        {
                            // An ESC as the last byte is a frame cut short.
                            return null;
                        }
                        switch (data[i])
                        {
                            case ESC_END:
                                returnVal[index++] = END;
                                break;
                            case ESC_ESC:
                                returnVal[index++] = ESC;
                                break;
                            default:
                                // An ESC followed by any other byte keeps that byte as it is.
                                returnVal[index++] = data[i];
                                break;
                        }
                        break;
                    default:
                        returnVal[index++] = data[i];
                        break;
                }
            }
            // Reached only when no END closes a frame; bytes after the first closing END are never
            // read.
            return null;
        }
    }
}
