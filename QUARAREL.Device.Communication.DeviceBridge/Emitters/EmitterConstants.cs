/*
 * Holds how many seconds the console emitter waits for a PIN.
 */
namespace QUARAREL.Device.Communication.DeviceBridge.Emitters;

internal class EmitterConstants
{
    public const int PAIRING_TIMEOUT_SECONDS = 60;
}
