/*
 * Holds the text identifiers of device commands as compile-time constants, so code names each
 * command through a field instead of a literal string.
 */
namespace QUARAREL.Device.Catalog;

/// <summary>
/// Collection of commands that can be performed on compatible devices.
/// </summary>
public static class DeviceCommand
{
    public const string SerialNumber = "serial_number";
    public const string FwidCode = "fwid_code";
    public const string GracefulDisconnect = "graceful_disconnect";
    public const string PredatorLogs = "predator_logs";
    public const string UpdateStartupText = "update_startup_text";
    public const string Manifest = "manifest";
    public const string SelectivePredatorLog = "selective_predator_log";
    public const string SelectivePnfLog = "selective_pnf_log";
    public const string SelectiveDiagnosticLog = "selective_diagnostic_log";
    public const string RevertStartupImage = "revert_startup_image";
    /// <summary>
    /// The field name differs from its value, which starts with update_ like UpdateStartupText;
    /// only the value takes part in any comparison.
    /// </summary>
    public const string StartupImage = "update_startup_image";
    public const string SpeedBoost = "speed_boost";
    public const string EnableAi = "enable_ai";
    public const string AiEnabled = "ai_enabled";
    public const string FirmwareUpdate = "firmware_update";
    public const string FirmwareLanguage = "firmware_language";
    public const string Oem = "oem";
    public const string LogFormatType = "log_format_type";
    public const string ModelNumberAscii = "model_number_ascii";
    public const string UnlockCode = "unlock_code";
    public const string UpdateTime = "update_time";
    public const string UpdateUtc = "update_utc";
    /// <summary>
    /// Carries the same string as UpdateTime, so the two are interchangeable and cannot both be
    /// case labels in one switch.
    /// </summary>
    public const string SetTime = "update_time";
    /// <summary>
    /// Same string as FirmwareLanguage.
    /// </summary>
    public const string CurrentFirmwareLanguage = "firmware_language";
    /// <summary>
    /// Same string as UpdateUtc.
    /// </summary>
    public const string UpdateTimeUtc = "update_utc";
}
