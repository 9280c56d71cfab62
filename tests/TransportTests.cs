using System.Text;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.Common;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;
using Xunit;

/// <summary>
/// DiveCANTransport on links that DeviceConnector opens to the stand-in dive computers.
/// </summary>
public class TransportTests
{
    private const int Target = 0x80;

    private static async Task<IDeviceDataLink> Connect(string address)
    {
        var result = await new DeviceConnector(_ => null).ConnectToDeviceAsync(address, 2);
        Assert.True(result.Success, result.ErrorMessage);
        return result.DeviceConnection;
    }

    [Fact]
    public async Task ReadByIdentifierAnswersTheSerialNumberOverDccp1AndDccp2()
    {
        Assert.True((await DevicePairing.PairDeviceAsync("A1B2C3D4E502", 2, _ => "123456")).Success);
        foreach (var (address, serial) in new[] { ("A1B2C3D4E501", "SN-0001"), ("A1B2C3D4E502", "SN-0002") })
        {
            var link = await Connect(address);
            var read = await DiveCANTransport.SendRDBIAsync(Target, DiveCANDataIdentifier.SerialNumber, link);
            await link.Disconnect();

            Assert.True(read.Success, read.ErrorMessage);
            Assert.Equal(DiveCANDataIdentifier.SerialNumber, read.Response.DataIdentifier);
            Assert.Equal(serial, Encoding.ASCII.GetString(read.Response.DataRecords));
        }
    }

    [Fact]
    public async Task WriteByIdentifierStoresAValueThatReadsBack()
    {
        var link = await Connect("A1B2C3D4E504");
        var write = await DiveCANTransport.SendWDBIAsync(Target, DiveCANDataIdentifier.ReadWriteTimeZone, new byte[] { 2, 30 }, link);
        var read = await DiveCANTransport.SendRDBIAsync(Target, DiveCANDataIdentifier.ReadWriteTimeZone, link);
        await link.Disconnect();

        Assert.True(write.Success, write.ErrorMessage);
        Assert.Equal(DiveCANDataIdentifier.ReadWriteTimeZone, write.Response.DataIdentifier);
        Assert.Equal(new byte[] { 2, 30 }, read.Response.DataRecords);
    }

    [Fact]
    public async Task DownloadSendsEveryBlockAndReportsProgress()
    {
        var link = await Connect("A1B2C3D4E501");
        var progress = new List<int>();
        var data = Enumerable.Range(0, 300).Select(i => (byte)(i % 200 + 1)).ToArray();
        var download = await DiveCANTransport.DownloadAsync(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0x70000000, data, link,
            (s, e) => progress.Add(e.BytesTransferred));
        await link.Disconnect();

        Assert.True(download.Success, download.ErrorMessage);
        Assert.True(download.Response);
        Assert.Null(download.NegativeResponse);
        Assert.Equal(new[] { 128, 256, 300 }, progress);
    }

    [Fact]
    public async Task UploadReturnsWhatWasDownloaded()
    {
        var link = await Connect("A1B2C3D4E504");
        var data = Enumerable.Range(0, 224).Select(i => (byte)(255 - i)).ToArray();
        Assert.True((await DiveCANTransport.DownloadAsync(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0x71000000, data, link, null)).Success);
        var upload = await DiveCANTransport.UploadAsync(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0x71000000, (uint)data.Length, link, null);
        await link.Disconnect();

        Assert.True(upload.Success, upload.ErrorMessage);
        Assert.Equal(data, upload.Response);
    }

    [Fact]
    public async Task RefusalsTimeoutsAndUnexpectedServicesAreReported()
    {
        var link = await Connect("A1B2C3D4E501");

        var refused = await DiveCANTransport.SendRDBIAsync(Target, 0x1234, link);
        Assert.True(refused.Success);
        Assert.Null(refused.Response);
        Assert.Equal(NegativeResponseCode.RequestOutOfRange, refused.NegativeResponse.ResponseCode);

        var timeout = await DiveCANTransport.ExpectRdbiResponse(link, 200);
        Assert.False(timeout.Success);
        Assert.Equal(ExitCodes.TimeOutErrorCode, timeout.ErrorCode);

        Assert.True((await DiveCANTransport.SendWDBIWithoutResponseAsync(Target, 0x9040, new byte[] { 1 }, link)).Success);
        var unexpected = await DiveCANTransport.ExpectRdbiResponse(link, 2000);
        Assert.False(unexpected.Success);
        Assert.Contains("Unexpected ServiceMessage", unexpected.ErrorMessage);
        await link.Disconnect();
    }
}
