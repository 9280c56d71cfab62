/*
 * Tests the chunkers and receive buffers of both DCCP framings, and the helpers that decide when a
 * transfer stops. It also tests DCCPDataLink wired to an in-memory loopback channel. The channel
 * records each write and raises DataReceived when a test pushes bytes in. A test can thus check
 * what the link splits on the way out and what it rebuilds on the way in.
 */
using DiveCANNetwork.DiveCAN;
using QUARAREL.Device.Communication.Core.DeviceCommunication.Communicator;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.ProtocolChunking;
using Xunit;

public class ChunkingTests
{
    [Fact]
    public void Dccp1ChunksCarryCountAndIndexAndReassemble()
    {
        // 40 bytes become chunks of 20, 20 and 6. Each chunk starts with a two-byte header, the
        // chunk count then the zero-based index, so the payloads are 18, 18 and 4 bytes.
        var data = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
        var chunks = DiveCanDccp1Chunker.ChunkData(data);
        Assert.Equal(new[] { 20, 20, 6 }, chunks.Select(c => c.Length));
        Assert.Equal(new byte[] { 3, 2 }, chunks[2].Take(2));
        // 18 bytes fit one chunk's payload, so no split happens.
        Assert.Single(DiveCanDccp1Chunker.ChunkData(new byte[18]));

        var buffer = new DiveCanDccp1ReceiveBuffer();
        buffer.OnData(chunks[0]);
        buffer.OnData(chunks[1]);
        Assert.False(buffer.Complete);
        Assert.Empty(buffer.Data);
        // A one-byte piece is too short for a header and must not disturb what was gathered; the
        // buffer completes only when the third chunk arrives.
        buffer.OnData(new byte[] { 1 });
        buffer.OnData(chunks[2]);
        Assert.True(buffer.Complete);
        Assert.Equal(data, buffer.Data);

        // A total of zero is a standalone frame that replaces what was gathered.
        buffer.Reset();
        buffer.OnData(chunks[0]);
        // Header 0, 0 followed by the single payload byte 9.
        buffer.OnData(new byte[] { 0, 0, 9 });
        Assert.True(buffer.Complete);
        Assert.Equal(new byte[] { 9 }, buffer.Data);
    }

    [Fact]
    public void Dccp2PiecesAreHeaderlessAndCompleteOnAFinalEnd()
    {
        // Seven bytes with 0xC0 at index 2 and at the end. With size 5 and a 3-byte header offset,
        // each headerless piece holds 5 - 3 = 2 bytes, giving 2, 2, 2, 1.
        var data = new byte[] { 1, 2, 0xC0, 3, 4, 5, 0xC0 };
        var chunks = DiveCanDccp2Chunker.ChunkData(data, 5);
        Assert.Equal(new[] { 2, 2, 2, 1 }, chunks.Select(c => c.Length));
        Assert.Empty(DiveCanDccp2Chunker.ChunkData(new byte[0], 5));
        Assert.Equal(3, new DCCP2Chunker().HeaderOffsetBytes);

        var buffer = new DiveCanDccp2ReceiveBuffer();
        buffer.OnData(chunks[0]);
        Assert.False(buffer.Complete);
        buffer.OnData(chunks[1]);
        buffer.OnData(chunks[2]);
        // The 0xC0 that opens chunks[1] is not at the end of what was gathered, so the buffer
        // stays incomplete until the final 0xC0 arrives.
        Assert.False(buffer.Complete);
        buffer.OnData(chunks[3]);
        Assert.True(buffer.Complete);
        Assert.Equal(data, buffer.Data);
        buffer.Reset();
        Assert.Empty(buffer.Data);
    }

    [Fact]
    public void TransferUtilitiesTrimRecordsAndTellWhenToStop()
    {
        // 96 bytes form three 32-byte records, and only the first holds a nonzero byte, so
        // trimming keeps 32; 64 zero bytes trim to nothing.
        var bytes = new byte[96];
        bytes[5] = 1;
        Assert.Equal(32, DataUtils.TrimTrailingEmptyRecords(bytes).Length);
        Assert.Empty(DataUtils.TrimTrailingEmptyRecords(new byte[64]));

        // These predicates return true while the transfer should go on: 3 of 4 bytes continues and
        // 4 of 4 stops.
        Assert.True(TransferToDeviceCompleteUtils.WhileTotalBytesLessThanMemSize(new byte[3], 4));
        Assert.False(TransferToDeviceCompleteUtils.WhileTotalBytesLessThanMemSize(new byte[4], 4));
        Assert.True(TransferToDeviceCompleteUtils.WhileForEndOfCompressedData(new byte[0]));
        Assert.False(TransferToDeviceCompleteUtils.WhileForEndOfCompressedData(new byte[] { 1, 0 }));
        var records = new byte[64];
        Assert.True(TransferToDeviceCompleteUtils.WhileForFinalRecord(records));
        // 0xFD as the first byte of the second 32-byte record is expected to end the record loop.
        records[32] = 0xFD;
        Assert.False(TransferToDeviceCompleteUtils.WhileForFinalRecord(records));
    }

    private class LoopbackChannel : IDataLinkChannel
    {
        public List<byte[]> Written { get; } = new List<byte[]>();
        /// <summary>
        /// A block size of 8 makes the link split even a 10-byte payload.
        /// </summary>
        public int MaxBlockSize => 8;
        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> DeviceDisconnected;

        public Task<DataLinkSendResult> WriteAsync(byte[] bytes)
        {
            Written.Add(bytes);
            return Task.FromResult(new DataLinkSendResult { Success = true });
        }

        public Task<DisconnectDeviceResult> DisconnectAsync()
        {
            DeviceDisconnected?.Invoke(this, "A1");
            return Task.FromResult(new DisconnectDeviceResult { Success = true });
        }

        public void Receive(byte[] bytes) => DataReceived?.Invoke(this, bytes);
    }

    [Fact]
    public async Task DccpDataLinkChunksOutAndReassemblesIn()
    {
        var channel = new LoopbackChannel();
        var link = new DCCPDataLink(new DccpDataLinkProfile(channel, new DiveCanDccp1ReceiveBuffer(), new DCCP1Chunker(),
            new Dccp1MessageParserAdapter(), 1));
        var blocks = 0;
        link.OnBlockReady += (s, e) => blocks++;

        Assert.True((await link.SendAsync(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })).Success);
        // With 8-byte blocks and the two-byte header, the first write carries bytes 1 to 6. The
        // second is header 2, 1 (two chunks, index 1) followed by bytes 7 to 10.
        Assert.Equal(new byte[] { 2, 1, 7, 8, 9, 10 }, channel.Written[1]);

        // A DCCP1 frame is cut into 6-byte chunks and fed in one by one; the block-ready event
        // must fire once, on completion, not per chunk.
        var frame = new DiveCANLinkMessageDCCP1(0x80, 0xFF, 0, new byte[] { 0x62, 0x80, 0x10, 0x41 }).DataGram;
        foreach (var chunk in DiveCanDccp1Chunker.ChunkData(frame, 6))
            channel.Receive(chunk);
        Assert.Equal(1, blocks);
        var read = await link.ReadFrameAsync(500);
        Assert.Equal(frame, read.Data);
        // ParseMessage strips the DCCP1 header and leaves only the service payload.
        Assert.Equal(new byte[] { 0x62, 0x80, 0x10, 0x41 }, link.ParseMessage(read.Data).Data);

        // No frame is left to read, and with a zero wait the read reports TIMEOUT instead of
        // blocking.
        var timeout = await link.ReadFrameAsync(0);
        Assert.False(timeout.Success);
        Assert.Equal((int)RESPONSE_ERROR_STATUS.TIMEOUT, timeout.ErrorCode);

        string gone = null;
        link.OnDeviceDisconnected += (s, id) => gone = id;
        // The channel's disconnect event is forwarded by the link with the same device id.
        Assert.True((await link.Disconnect()).Success);
        Assert.Equal("A1", gone);
    }

    [Fact]
    public async Task DccpDataLinkReportsUnchunkedDataAndTheDccp2Parser()
    {
        var link = new DCCPDataLink(new DccpDataLinkProfile(new LoopbackChannel(), new DiveCanDccp2ReceiveBuffer(),
            new DCCP2Chunker(), new Dccp2MessageParserAdapter(), 2));
        // An empty payload yields no DCCP2 pieces, so SendAsync fails with CHUNK_FAIL and writes
        // nothing.
        var result = await link.SendAsync(new byte[0]);
        Assert.False(result.Success);
        Assert.Equal(DCCPDataLink.CHUNK_FAIL, result.ErrorCode);
        var frame = new DiveCANLinkMessageDCCP2(0x80, 0xFF, 0, new byte[] { 0x6E, 0x90, 0x20 }).DataGram;
        Assert.Equal(new byte[] { 0x6E, 0x90, 0x20 }, link.ParseMessage(frame).Data);
    }
}
