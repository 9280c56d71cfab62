/*
 * Shared view of DCCP1 and DCCP2 frames, so callers can handle either format.
 */
namespace DiveCANNetwork.DiveCAN
{
    public interface IDiveCANLinkMessage
    {
        byte[] Data { get; }
        byte[] DataGram { get; }
        int MessageType { get; }
        int SourceAddress { get; }
        int TargetAddress { get; }
    }
}
