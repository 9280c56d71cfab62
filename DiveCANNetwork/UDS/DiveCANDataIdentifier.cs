/*
 * Named 16-bit data identifiers for the read and write by identifier messages, plus uint values,
 * several too wide for 16 bits. ReadDataByIdentifierMessage and WriteDataByIdentifierMessage send
 * only the low two bytes of an identifier, so the uint constants above 0xFFFF cannot travel in
 * that field.
 */
namespace DiveCANNetwork.UDS
{
    public class DiveCANDataIdentifier
    {
        public const int QueryBusDevices = 0x8000;

        public const int SerialNumber = 0x8010;
        public const int SoftwareVersion = 0x8011;

        public const int FirmwareLanguage = 0x8012;
        public const int FirmwareDownloadSupported = 0x8020;
        public const int LogUploadSupported = 0x8021;
        public const int ForwardCANFrames = 0x8030;

        public const int AddressConfiguration = 0x8040;

        public const int HardwareType = 0x8050;

        /// <summary>
        /// Low and high ends of a block of 256 consecutive identifiers, 0x8100 through 0x81FF.
        /// </summary>
        public const int QueryDeviceInfoLow = 0x8100;
        public const int QueryDeviceInfoHigh = 0x81ff;

        public const int QueryImageConfig = 0x80e0;

        public const int UpdateStartupText = 0x9010;
        public const int UpdateImageSupported = 0x9011;
        public const int RevertStartupImage = 0x9012;

        public const int GracefulExit = 0x9020;

        public const int ReadWriteTime = 0x9030;

        public const int ReadWriteUTC = 0x9031;

        public const int ReadWriteTimeZone = 0x9032;

        public const int ReadWriteDaylightTime = 0x9033;

        public const int AILockout = 0x9076;

        public const int SpeedBoost = 0x9100;

        /// <summary>
        /// Same value as UNLOCK_CODE_COMMAND, and FeatureGetUnlocks equals the private
        /// GET_UNLOCKED_FEATURES.
        /// </summary>
        public const int FeatureUnlock = 0x9095;

        public const int FeatureGetUnlocks = 0x9096;

        /// <summary>
        /// Same value as WDBI_SET_SETTING_BASE.
        /// </summary>
        public const int FeatureClearLocks = 0x9200;

        public const int RBDI_OEM = 0x8061;

        public const uint PREDATOR_LOG_ADDRESS = 0xDD000000;
        public const uint SELECTIVE_PREDATOR_LOG_ADDRESS = 0xC0000000;
        public const uint SELECTIVE_PNF_LOG_ADDRESS = 0x80000000;

        public const uint SELECTIVE_DIAGNOSTIC_LOG_ADDRESS = 0xB0000000;
        public const uint STARTUP_IMAGE_ADDRESS = 0x10000000;
        public const uint FIRMWARE_ADDRESS = 0x08000000;
        /// <summary>
        /// Typed uint although 0x8051 fits in 16 bits like the other identifiers.
        /// </summary>
        public const uint WDBI_FIRMWARE_FILE_ID_SUPPORTED = 0x8051;

        public const uint MANIFEST_ADDRESS = 0xE0000000;
        public const uint MANIFEST_SIZE = 1536;

        public const uint PREDATOR_LOG_SIZE = 131200;


        public const int RDBI_GET_FLASH_ADDRESS_START = 0x90C1;
        public const int RDBI_GET_FLASH_ADDRESS_END = 0x90C2;

        public const uint READ_RAW_HEX_ADDRESS = 0x70000000;

        public const int READ_SETTING_BASE_ADDRESS = 0xA000;


        public const int WDBI_SET_SETTING_BASE = 0x9200;
        public const int UNLOCK_CODE_COMMAND = 0x9095;
        /// <summary>
        /// Private, so only code inside this class can use it.
        /// </summary>
        private const int GET_UNLOCKED_FEATURES = 0x9096;
    }
}
