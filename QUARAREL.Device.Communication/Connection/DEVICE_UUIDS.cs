/*
 * UUID strings in the 8-4-4-4-12 form for services, characteristics, one descriptor and two
 * protocol ids, grouped by protocol variant; the class holds only constants and no logic.
 */
namespace QUARAREL.Device.Communication.Connection
{
    public class DEVICE_UUIDS
    {
        /// <summary>
        /// DCCP 1 pairs its service with a single characteristic, while each DCCP 2 group below
        /// lists separate read and write characteristics.
        /// </summary>
        public const string QUARAREL_DCCP_1_SERVICE = "FE25C237-0ECE-443C-B0AA-E02033E7029D";
        public const string QUARAREL_DCCP_1_CHARACTERISTIC = "27B7570B-359E-45A3-91BB-CF7E70049BD2";

        public const string QUARAREL_DCCP_2_SERVICE = "1AA44039-1667-4B29-87CC-DFECAAF31D97";
        public const string QUARAREL_DCCP_2_READ_CHARACTERISTIC = "CD5683D6-EB69-4012-9E5B-9083E419CEF2";
        public const string QUARAREL_DCCP_2_WRITE_CHARACTERISTIC = "E8460ACD-E525-477D-BC50-C743E08D23F4";

        public const string QUARAREL_DCCP_2_STORM_SERVICE = "259B6906-9943-4309-835B-E38D0A96D82D";
        public const string QUARAREL_DCCP_2_STORM_READ_CHARACTERISTIC = "1166FF2C-B102-46A9-964A-BC38669FA19A";
        public const string QUARAREL_DCCP_2_STORM_WRITE_CHARACTERISTIC = "E6B8695F-3047-457B-9EF2-A628DF628448";

        /// <summary>
        /// These two ids are lower case while every other constant is upper case, so comparing them
        /// as plain strings instead of parsed Guid values depends on case.
        /// </summary>
        public const string BtClassicProtocolId = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
        public const string BtLeProtocolId = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";

        /// <summary>
        /// Each PCHMP set shares one suffix across its entries; the up set has a descriptor and the
        /// down set has none.
        /// </summary>
        public const string SERVICE_PCHMP_UP = "9313B260-84D8-45D1-8CCB-BBB3B185AA28";
        public const string CHARACTERISTIC_PCHMP_UP = "9313B261-84D8-45D1-8CCB-BBB3B185AA28";
        public const string DESCRIPTOR_PCHMP_UP = "9313B262-84D8-45D1-8CCB-BBB3B185AA28";
        public const string SERVICE_PCHMP_DOWN = "32CFA260-C9B4-49E0-AFB9-2EF28947323B";
        public const string CHARACTERISTIC_PCHMP_DOWN = "32CFA261-C9B4-49E0-AFB9-2EF28947323B";
    }
}
