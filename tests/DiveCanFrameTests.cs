/*
 * Tests exact byte layouts of the DiveCAN link frames (DCCP1 and DCCP2), SLIP encoding, the
 * UDS-style request and response messages, and BitBuddy's big-endian helpers. Each test builds a
 * message and compares its bytes, then parses arrays back, including arrays that are too short,
 * cut off or carry the wrong service byte, all of which must give null.
 */
using DiveCANNetwork.DiveCAN;
using DiveCANNetwork.SLIP;
using DiveCANNetwork.UDS;
using Xunit;

public class DiveCanFrameTests
{
    [Fact]
    public void Dccp1FrameCountsTypeInLengthAndParsesBack()
    {
        var frame = new DiveCANLinkMessageDCCP1(0xFF, 0x80, 0, new byte[] { 0x22, 0x80, 0x10 });
        // The layout is source, target, length, type, data, with the length counting the type
        // byte: 3 data bytes give 0x04.
        Assert.Equal(new byte[] { 0xFF, 0x80, 0x04, 0x00, 0x22, 0x80, 0x10 }, frame.DataGram);

        // Length 2 covers the type and one data byte, so only 0x62 is taken and the trailing 0x99
        // bytes are ignored.
        var parsed = DiveCANLinkMessageDCCP1.Parse(new byte[] { 0x80, 0xFF, 0x02, 0x05, 0x62, 0x99, 0x99 });
        Assert.Equal(0x80, parsed.SourceAddress);
        Assert.Equal(0xFF, parsed.TargetAddress);
        Assert.Equal(5, parsed.MessageType);
        Assert.Equal(new byte[] { 0x62 }, parsed.Data);

        // Null results come from length 0 (not even a type byte), a length of 5 with only the type
        // present, and fewer than four header bytes.
        Assert.Null(DiveCANLinkMessageDCCP1.Parse(new byte[] { 1, 2, 0, 4 }));
        Assert.Null(DiveCANLinkMessageDCCP1.Parse(new byte[] { 1, 2, 5, 4 }));
        Assert.Null(DiveCANLinkMessageDCCP1.Parse(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void Dccp2FrameHasTwoByteDataLengthAndParsesBack()
    {
        // DCCP2 puts a two-byte big-endian data length after source, target and type: 300 is 0x01
        // 0x2C, and 5 header bytes plus 300 make 305.
        var data = new byte[300];
        data[299] = 7;
        var frame = new DiveCANLinkMessageDCCP2(0xFF, 0x80, 0, data).DataGram;
        Assert.Equal(305, frame.Length);
        Assert.Equal(new byte[] { 0xFF, 0x80, 0x00, 0x01, 0x2C }, frame.Take(5));

        // Bytes beyond the declared length are dropped.
        var parsed = DiveCANLinkMessageDCCP2.Parse(frame.Concat(new byte[] { 9, 9 }).ToArray());
        Assert.Equal(300, parsed.Data.Length);
        Assert.Equal(7, parsed.Data[299]);
        // Zero data parses to an empty payload, not null; four bytes are one short of the
        // five-byte header.
        Assert.Empty(DiveCANLinkMessageDCCP2.Parse(new DiveCANLinkMessageDCCP2(1, 2, 3, new byte[0]).DataGram).Data);
        Assert.Null(DiveCANLinkMessageDCCP2.Parse(new byte[] { 1, 2, 3, 0 }));
        // A declared length past the bytes that came is a frame cut short.
        Assert.Null(DiveCANLinkMessageDCCP2.Parse(new byte[] { 1, 2, 3, 0, 2, 9 }));
    }

    [Fact]
    public void SlipEscapesEndAndEscBytesAndDecodesTheFirstFrame()
    {
        var encoded = SLIPUtil.Encode(new byte[] { 0xC0, 0x01, 0xDB });
        // 0xC0 (END) becomes DB DC, 0xDB (ESC) becomes DB DD, and one END closes the frame with
        // none in front.
        Assert.Equal(new byte[] { 0xDB, 0xDC, 0x01, 0xDB, 0xDD, 0xC0 }, encoded);
        Assert.Equal(new byte[] { 0xC0, 0x01, 0xDB }, SLIPUtil.Decode(encoded));

        // Leading ENDs are skipped and bytes after the first frame are ignored.
        Assert.Equal(new byte[] { 0x05 }, SLIPUtil.Decode(new byte[] { 0xC0, 0xC0, 0x05, 0xC0, 0x06, 0xC0 }));
        // An unknown byte after ESC is kept.
        Assert.Equal(new byte[] { 0x07 }, SLIPUtil.Decode(new byte[] { 0xDB, 0x07, 0xC0 }));
        // Null comes from a missing closing END, an ESC as the last byte, or no input at all.
        Assert.Null(SLIPUtil.Decode(new byte[] { 0x01, 0x02 }));
        Assert.Null(SLIPUtil.Decode(new byte[] { 0x01, 0xDB }));
        Assert.Null(SLIPUtil.Decode(new byte[0]));
    }

    [Fact]
    public void DataByIdentifierMessagesAreBigEndian()
    {
        // The 16-bit identifier goes high byte first, and parsing still works with a trailing
        // byte; the write service byte 0x2E is rejected by the read parser.
        Assert.Equal(new byte[] { 0x22, 0x80, 0x10 }, new ReadDataByIdentifierMessage(0x8010).DataGram);
        Assert.Equal(0x8010, ReadDataByIdentifierMessage.Parse(new byte[] { 0x22, 0x80, 0x10, 0x55 }).DataIdentifier);
        Assert.Null(ReadDataByIdentifierMessage.Parse(new byte[] { 0x2E, 0x80, 0x10 }));

        // The positive response 0x62 echoes the identifier, and every byte after it is data;
        // without at least one data byte parsing fails.
        var rdbi = ReadDataByIdentifierResponse.Parse(new byte[] { 0x62, 0x80, 0x11, 0x01, 0x02 });
        Assert.Equal(0x8011, rdbi.DataIdentifier);
        Assert.Equal(new byte[] { 1, 2 }, rdbi.DataRecords);
        Assert.Null(ReadDataByIdentifierResponse.Parse(new byte[] { 0x62, 0x80, 0x11 }));

        Assert.Equal(new byte[] { 0x2E, 0x90, 0x20, 0x01 }, new WriteDataByIdentifierMessage(0x9020, new byte[] { 1 }).DataGram);
        // A write request with no data bytes is rejected.
        Assert.Null(WriteDataByIdentifierMessage.Parse(new byte[] { 0x2E, 0x90, 0x20 }));
        Assert.Equal(0x9020, WriteDataByIdentifierResponse.Parse(new byte[] { 0x6E, 0x90, 0x20, 0xAA }).DataIdentifier);
        Assert.Equal(new byte[] { 0x6E, 0x90, 0x20 }, new WriteDataByIdentifierResponse(0x9020).DataGram);
    }

    [Fact]
    public void TransferRequestsUseTheFewestAddressAndSizeBytes()
    {
        // The byte after the data format gives the size length in its high nibble and the address
        // length in its low one. For download, 0x24 means 2 size and 4 address bytes; for upload,
        // 0x34 means 3 size and 4 address bytes, each value big-endian.
        Assert.Equal(new byte[] { 0x34, 0x00, 0x24, 0x08, 0x00, 0x00, 0x00, 0x06, 0x00 },
            new RequestDownloadMessage(0, DiveCANDataIdentifier.FIRMWARE_ADDRESS, DiveCANDataIdentifier.MANIFEST_SIZE).DataGram);
        Assert.Equal(new byte[] { 0x35, 0x00, 0x34, 0xDD, 0x00, 0x00, 0x00, 0x02, 0x00, 0x80 },
            new RequestUploadMessage(0, DiveCANDataIdentifier.PREDATOR_LOG_ADDRESS, DiveCANDataIdentifier.PREDATOR_LOG_SIZE).DataGram);

        // 0x21 means one address byte (0x7F) and two size bytes, 0x01 0x00 = 256.
        var download = RequestDownloadMessage.Parse(new byte[] { 0x34, 0x10, 0x21, 0x7F, 0x01, 0x00 });
        Assert.Equal(0x10, download.DataFormat);
        Assert.Equal(0x7Fu, download.MemoryAddress);
        Assert.Equal(0x100u, download.MemorySize);
        // Format byte 0x00 means no address or size bytes, so both read as 0; without that byte
        // parsing fails.
        var upload = RequestUploadMessage.Parse(new byte[] { 0x35, 0x00, 0x00 });
        Assert.Equal(0u, upload.MemoryAddress);
        Assert.Null(RequestUploadMessage.Parse(new byte[] { 0x35, 0x00 }));

        // The high nibble of 0x20 says the max block length takes 2 bytes, here 0x0102; 0x08 0x00
        // gives 2048.
        Assert.Equal(new byte[] { 0x74, 0x20, 0x01, 0x02 }, new RequestDownloadResponse(0x102).DataGram);
        Assert.Equal(2048u, RequestUploadResponse.Parse(new byte[] { 0x75, 0x20, 0x08, 0x00 }).MaxBlockLength);
        // A 0x00 length format carries no bytes, so the block length is 0.
        Assert.Equal(0u, RequestDownloadResponse.Parse(new byte[] { 0x74, 0x00 }).MaxBlockLength);
        // 0x74 is the download service byte, so the upload response parser rejects it.
        Assert.Null(RequestUploadResponse.Parse(new byte[] { 0x74, 0x20, 0x08 }));
    }

    [Fact]
    public void TransferDataExitAndNegativeResponseLayouts()
    {
        // The block counter is one byte, so 256 wraps to 0x00.
        Assert.Equal(new byte[] { 0x36, 0x00 }, new TransferDataMessage(256).DataGram);
        var transfer = TransferDataMessage.Parse(new byte[] { 0x36, 0x02, 0xAA });
        Assert.Equal(2, transfer.BlockCounter);
        Assert.Equal(new byte[] { 0xAA }, transfer.Data);
        Assert.Equal(new byte[] { 0x76, 0x01, 0x09 }, new TransferDataResponse(1, new byte[] { 9 }).DataGram);
        // Nothing after the counter gives an empty payload, not null.
        Assert.Empty(TransferDataResponse.Parse(new byte[] { 0x76, 0x01 }).Data);

        // A null parameter record gives just the service byte 0x37.
        Assert.Equal(new byte[] { 0x37 }, new RequestTransferExitMessage(null).DataGram);
        Assert.Empty(RequestTransferExitResponse.Parse(new byte[] { 0x77 }).ParamRecords);
        Assert.Null(RequestTransferExitResponse.Parse(new byte[] { 0x7F }));

        // The layout is 0x7F, the rejected service id, then the code; 0x31 maps to
        // RequestOutOfRange.
        var negative = NegativeResponse.Parse(new byte[] { 0x7F, 0x22, 0x31 });
        Assert.Equal(0x22, negative.RequestServiceId);
        Assert.Equal(NegativeResponseCode.RequestOutOfRange, negative.ResponseCode);
        Assert.Equal(new byte[] { 0x7F, 0x34, 0x70 }, new NegativeResponse(0x34, 0x70).DataGram);
        Assert.Null(NegativeResponse.Parse(new byte[] { 0x7F, 0x22 }));
        // All three bytes and the leading 0x7F are required.
        Assert.Null(NegativeResponse.Parse(new byte[] { 0x62, 0x22, 0x31 }));
    }

    [Fact]
    public void BitBuddyReadsBigEndianAndCountsBits()
    {
        // ToUint reads big-endian, so 0x01 0x02 is 258.
        Assert.Equal(258u, BitBuddy.ToUint(new byte[] { 0x01, 0x02 }, 0, 2));
        Assert.Equal(5u, BitBuddy.ToUint(new byte[8], 0, 5));
        // One 0xFF byte gives 255 without sign extension, while four 0xFF bytes fill an int and
        // give -1.
        Assert.Equal(255, BitBuddy.ToInt(new byte[] { 0xFF }, 0, 1));
        Assert.Equal(-1, BitBuddy.ToInt(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4));
        // ByteLength counts the bytes a value needs, so 0 needs none, 0xFF one and 0x100 two;
        // BitLength(5) is 3 because 5 is 0b101.
        Assert.Equal(0, BitBuddy.ByteLength(0));
        Assert.Equal(1, BitBuddy.ByteLength(0xFF));
        Assert.Equal(2, BitBuddy.ByteLength(0x100));
        Assert.Equal(3, BitBuddy.BitLength(5));
        // Bits count from the least significant: bits 2 to 4 of 0b10110100 are 1, 0, 1, which
        // gives 5.
        Assert.Equal(5, BitBuddy.GetBits3(0b10110100, 2, 3));
        // Each byte becomes eight digits, most significant first, each followed by a space.
        Assert.Equal("01011011 00000001 ", BitBuddy.ShowBits(new byte[] { 0x5B, 0x01 }));
    }
}
