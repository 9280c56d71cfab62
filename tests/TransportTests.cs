/*
 * Tests DiveCANTransport's read-by-identifier, write-by-identifier, download, upload and error
 * reporting against devices reached through DeviceConnector, plus a scripted link that plays back
 * queued UDS replies. Each device test opens a link, runs one or more transport calls in order,
 * disconnects, and only then asserts, so the link is closed even when a result is bad. The
 * scripted tests queue every reply before the transport call, because the transport reads them
 * back in order from the link.
 */
using System.Text;
using System.Threading.Channels;
using DiveCANNetwork.DiveCAN;
using DiveCANNetwork.SLIP;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.Common;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.Windows10.Connection;
using QUARAREL.Device.Communication.Windows10.Discovery;
using Xunit;

/// <summary>
/// DiveCANTransport on links that DeviceConnector opens to the stand-in dive computers.
/// </summary>
public class TransportTests
{
    /// <summary>
    /// Address every request here is sent to; ScriptedLink also writes it as the source of each
    /// reply.
    /// </summary>
    private const int Target = 0x80;

    /// <summary>
    /// Opens a link of connection kind 2 and fails the test with the connector's own error message
    /// if the connection does not succeed.
    /// </summary>
    private static async Task<IDeviceDataLink> Connect(string address)
    {
        var result = await new DeviceConnector(_ => null).ConnectToDeviceAsync(address, 2);
        Assert.True(result.Success, result.ErrorMessage);
        return result.DeviceConnection;
    }

    [Fact]
    public async Task ReadByIdentifierAnswersTheSerialNumberOverDccp1AndDccp2()
    {
        // Only the second address is paired before the loop, using a callback that always supplies
        // the same code; the loop then reads both addresses and expects each to report its own
        // serial.
        Assert.True((await DevicePairing.PairDeviceAsync("A1B2C3D4E502", 2, _ => "123456")).Success);
        foreach (var (address, serial) in new[] { ("A1B2C3D4E501", "SN-0001"), ("A1B2C3D4E502", "SN-0002") })
        {
            var link = await Connect(address);
            var read = await DiveCANTransport.SendRDBIAsync(Target, DiveCANDataIdentifier.SerialNumber, link);
            await link.Disconnect();

            Assert.True(read.Success, read.ErrorMessage);
            Assert.Equal(DiveCANDataIdentifier.SerialNumber, read.Response.DataIdentifier);
            // The serial arrives as raw data records, so it is decoded as ASCII before the
            // comparison.
            Assert.Equal(serial, Encoding.ASCII.GetString(read.Response.DataRecords));
        }
    }

    [Fact]
    public async Task WriteByIdentifierStoresAValueThatReadsBack()
    {
        var link = await Connect("A1B2C3D4E504");
        // The read on the next line runs on the same link, so it sees the two bytes just written.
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
        // 300 bytes valued 1 to 200: i % 200 is 0 to 199 and the +1 keeps every byte nonzero.
        var data = Enumerable.Range(0, 300).Select(i => (byte)(i % 200 + 1)).ToArray();
        var download = await DiveCANTransport.DownloadAsync(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0x70000000, data, link,
            (s, e) => progress.Add(e.BytesTransferred));
        await link.Disconnect();

        Assert.True(download.Success, download.ErrorMessage);
        Assert.True(download.Response);
        Assert.Null(download.NegativeResponse);
        // Progress is cumulative: 300 bytes go out as blocks of at most 128, reporting 128, 256,
        // then 300 for the final 44-byte block.
        Assert.Equal(new[] { 128, 256, 300 }, progress);
    }

    [Fact]
    public async Task UploadReturnsWhatWasDownloaded()
    {
        var link = await Connect("A1B2C3D4E504");
        // 224 bytes counting down from 255 to 32, written to an address other than the download
        // test's so the two tests do not share memory.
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
        // A refusal from the device still counts as a successful exchange: Response stays null and
        // the reason is carried in NegativeResponse.
        Assert.True(refused.Success);
        Assert.Null(refused.Response);
        Assert.Equal(NegativeResponseCode.RequestOutOfRange, refused.NegativeResponse.ResponseCode);

        // No request is pending, so nothing arrives and the wait ends after 200 ms with the
        // timeout code.
        var timeout = await DiveCANTransport.ExpectRdbiResponse(link, 200);
        Assert.False(timeout.Success);
        Assert.Equal(ExitCodes.TimeOutErrorCode, timeout.ErrorCode);

        Assert.True((await DiveCANTransport.SendWDBIWithoutResponseAsync(Target, 0x9040, new byte[] { 1 }, link)).Success);
        // The write's reply is still on the link, so waiting for a read reply finds a different
        // service and reports it.
        var unexpected = await DiveCANTransport.ExpectRdbiResponse(link, 2000);
        Assert.False(unexpected.Success);
        Assert.Contains("Unexpected ServiceMessage", unexpected.ErrorMessage);
        await link.Disconnect();
        // After Disconnect the same link can no longer carry a request, and the read reports error
        // code 9.
        Assert.Equal(9, (await DiveCANTransport.SendRDBIAsync(Target, DiveCANDataIdentifier.SerialNumber, link)).ErrorCode);
    }

    /// <summary>A link whose device answers with the UDS replies a test queues, as DCCP2 frames.</summary>
    private class ScriptedLink : IDeviceDataLink
    {
        /// <summary>
        /// Unbounded queue of SLIP-encoded frames; Reply fills it and ReadFrameAsync drains it in
        /// FIFO order.
        /// </summary>
        private readonly Channel<byte[]> _frames = Channel.CreateUnbounded<byte[]>();
        public int Sent { get; private set; }
        public int ConnectionKind => 2;
        public int ConnectionProtocol => 2;
        public int BlocksReady => _frames.Reader.Count;
        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnBlockReady;

        public void Reply(params byte[] uds) => _frames.Writer.TryWrite(SLIPUtil.Encode(new DiveCANLinkMessageDCCP2(Target, 0xFF, 0, uds).DataGram));

        public Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            // Counts requests but never delivers them; replies come only from what the test
            // queued.
            Sent++;
            return Task.FromResult(new DataLinkSendResult { Success = true });
        }

        public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
        {
            try
            {
                // The token cancels after timeoutMs, so an empty queue ends the wait rather than
                // blocking.
                return new DataLinkReadResult<byte[]> { Success = true, Data = await _frames.Reader.ReadAsync(new CancellationTokenSource(timeoutMs).Token) };
            }
            catch (OperationCanceledException)
            {
                // Success stays false here; only the error code marks the timeout.
                return new DataLinkReadResult<byte[]> { ErrorCode = ExitCodes.TimeOutErrorCode };
            }
        }

        public Task<DisconnectDeviceResult> Disconnect() => Task.FromResult(new DisconnectDeviceResult { Success = true });

        public IDiveCANLinkMessage ParseMessage(byte[] bytes) => DiveCANLinkMessageDCCP2.Parse(bytes);
    }

    [Fact]
    public async Task UploadGrowsItsBufferToABlockLargerThanTheRequestedSize()
    {
        var block = Enumerable.Repeat((byte)7, 100).ToArray();
        var link = new ScriptedLink();
        // UDS positive replies: 0x75 accepts the upload with length format 0x20, two bytes giving
        // a block length of 0x0102 = 258; 0x76 with counter 1 carries the block; 0x77 ends the
        // transfer.
        link.Reply(0x75, 0x20, 0x01, 0x02);
        link.Reply(new byte[] { 0x76, 0x01 }.Concat(block).ToArray());
        link.Reply(0x77);
        // One byte is requested but the block carries 100, and the whole block must come back.
        var upload = await DiveCANTransport.UploadAsync(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0, 1, link, null);
        Assert.True(upload.Success, upload.ErrorMessage);
        Assert.Equal(block, upload.Response);

        link.Reply(0x75, 0x20, 0x01, 0x02);
        link.Reply(new byte[] { 0x76, 0x01 }.Concat(block).ToArray());
        link.Reply(0x77);
        // Same replies, with a size of 0 and a callback that accepts any non-empty block.
        var uploadNew = await DiveCANTransport.UploadAsyncNEW(Target, DiveCANTransport.DATA_FORMAT_DEFAULT, 0, 0, link, b => b.Length > 0, null);
        Assert.True(uploadNew.Success, uploadNew.ErrorMessage);
        Assert.Equal(block, uploadNew.Response);
    }

    [Fact]
    public async Task KeepAliveWaitsOutARead()
    {
        var link = new ScriptedLink();
        using (var keepAlive = new DataLinkKeepAlive(link))
        {
            var read = keepAlive.ReadFrameAsync(6000);
            await Task.Delay(4500);
            // 4.5 s into a 6 s read, nothing has been sent, so the keep-alive stays quiet while a
            // read is pending.
            Assert.Equal(0, link.Sent);
            // A read-by-identifier positive reply (0x62) lets the pending read complete
            // successfully.
            link.Reply(0x62, 0x80, 0x10, 0x41);
            Assert.True((await read).Success);
        }
    }
}
