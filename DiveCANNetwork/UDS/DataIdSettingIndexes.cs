/*
 * Two consecutive integer constants grouped under one class.
 */
namespace DiveCANNetwork.UDS
{
    public class DataIdSettingIndexes
    {
        public const int ModelNumberASCII_1 = 0x15E;
        public const int ModelNumberASCII_2 = 0x15F;
    }
}
