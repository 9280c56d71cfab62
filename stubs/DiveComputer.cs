// Stand-in for the dive computer behind the Windows 10 Bluetooth API: it takes frames apart the way
// each link's own receive side does and answers the UDS services that DiveCANTransport sends, from
// a small state of its own (identifier values and memory) that lasts for the process.
using System.Text;
using DiveCANNetwork.DiveCAN;
using DiveCANNetwork.SLIP;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.ProtocolChunking;

namespace Windows.Devices
{
    internal sealed class DiveComputer
    {
        private const byte SlipEnd = 0xC0;
        private const int ServiceNotSupported = 0x11;

        private readonly RadioDevice _device;
        private readonly Dictionary<ServiceSpec, IChunkedReceiveBuffer> _receiveBuffers = new();
        private readonly List<byte> _socketBytes = new();
        private readonly Dictionary<int, byte[]> _values = new();
        private readonly Dictionary<uint, byte> _memory = new();
        private Transfer? _transfer;

        private sealed class Transfer
        {
            public bool Upload { get; init; }
            public uint Address { get; init; }
            public uint Size { get; init; }
            public uint Offset { get; set; }
        }

        public DiveComputer(RadioDevice device)
        {
            _device = device;
            _values[DiveCANDataIdentifier.SerialNumber] = Encoding.ASCII.GetBytes(device.Spec.SerialNumber);
        }

        private static bool UsesDccp2(ServiceSpec service) => service.Protocol == "dccp2";

        /// <summary>Takes the bytes the host wrote to a service and answers each whole frame.</summary>
        public void Receive(ServiceSpec service, byte[] bytes)
        {
            lock (this)
            {
                if (!_device.Spec.LowEnergy)
                {
                    // RFCOMM: a frame runs up to a SLIP END.
                    foreach (var b in bytes)
                    {
                        _socketBytes.Add(b);
                        if (b == SlipEnd)
                        {
                            Answer(service, _socketBytes.ToArray());
                            _socketBytes.Clear();
                        }
                    }
                    return;
                }

                if (!_receiveBuffers.TryGetValue(service, out var buffer))
                {
                    buffer = UsesDccp2(service) ? new DiveCanDccp2ReceiveBuffer() : new DiveCanDccp1ReceiveBuffer();
                    _receiveBuffers[service] = buffer;
                }
                buffer.OnData(bytes);
                if (buffer.Complete)
                {
                    var frame = buffer.Data;
                    buffer.Reset();
                    Answer(service, frame);
                }
            }
        }

        private void Answer(ServiceSpec service, byte[] frame)
        {
            IDiveCANLinkMessage? request;
            try
            {
                var datagram = SLIPUtil.Decode(frame);
                request = UsesDccp2(service) ? DiveCANLinkMessageDCCP2.Parse(datagram) : DiveCANLinkMessageDCCP1.Parse(datagram);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
                request = null;
            }
            if (request == null || request.Data.Length == 0)
                return;

            var answer = Serve(request.Data);
            IDiveCANLinkMessage reply = UsesDccp2(service)
                ? new DiveCANLinkMessageDCCP2(request.TargetAddress, request.SourceAddress, request.MessageType, answer)
                : new DiveCANLinkMessageDCCP1(request.TargetAddress, request.SourceAddress, request.MessageType, answer);
            var encoded = SLIPUtil.Encode(reply.DataGram);

            if (!_device.Spec.LowEnergy)
            {
                _device.SocketInput?.Write(encoded);
                return;
            }
            var chunks = UsesDccp2(service)
                ? DiveCanDccp2Chunker.ChunkData(encoded, _device.Spec.Mtu)
                : DiveCanDccp1Chunker.ChunkData(encoded, _device.Spec.Mtu);
            foreach (var chunk in chunks)
                _device.Notify(service.Notify, chunk);
        }

        /// <summary>Answers one UDS request.</summary>
        private byte[] Serve(byte[] request)
        {
            var serviceId = request[0];
            try
            {
                switch (serviceId)
                {
                    case ServiceMessage.ReadDataByIdentifier:
                        var read = ReadDataByIdentifierMessage.Parse(request);
                        return _values.TryGetValue(read.DataIdentifier, out var value)
                            ? new ReadDataByIdentifierResponse(read.DataIdentifier, value).DataGram
                            : new NegativeResponse(serviceId, NegativeResponseCode.RequestOutOfRange).DataGram;

                    case ServiceMessage.WriteDataByIdentifier:
                        var write = WriteDataByIdentifierMessage.Parse(request);
                        if (write == null)
                            break;
                        _values[write.DataIdentifier] = write.DataRecords;
                        return new WriteDataByIdentifierResponse(write.DataIdentifier).DataGram;

                    case ServiceMessage.RequestDownload:
                        var download = RequestDownloadMessage.Parse(request);
                        _transfer = new Transfer { Address = download.MemoryAddress, Size = download.MemorySize };
                        return new RequestDownloadResponse(_device.Spec.MaxBlockLength).DataGram;

                    case ServiceMessage.RequestUpload:
                        var upload = RequestUploadMessage.Parse(request);
                        _transfer = new Transfer { Upload = true, Address = upload.MemoryAddress, Size = upload.MemorySize };
                        return new RequestUploadResponse(_device.Spec.MaxBlockLength).DataGram;

                    case ServiceMessage.TransferData:
                        if (_transfer == null)
                            return new NegativeResponse(serviceId, NegativeResponseCode.RequestSequenceError).DataGram;
                        var block = TransferDataMessage.Parse(request);
                        // The block counter is echoed unchecked, unlike a UDS server, which
                        // answers a wrong sequence counter with a negative response.
                        return new TransferDataResponse(block.BlockCounter, _transfer.Upload ? NextBlock() : Store(block.Data)).DataGram;

                    case ServiceMessage.RequestTransferExit:
                        _transfer = null;
                        return new RequestTransferExitResponse(null).DataGram;

                    default:
                        return new NegativeResponse(serviceId, ServiceNotSupported).DataGram;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
            }
            return new NegativeResponse(serviceId, NegativeResponseCode.IncorrectMessageLengthOrInvalidFormat).DataGram;
        }

        private byte[]? Store(byte[] data)
        {
            foreach (var b in data)
                _memory[_transfer!.Address + _transfer.Offset++] = b;
            return null;
        }

        private byte[] NextBlock()
        {
            var length = Math.Min(_device.Spec.MaxBlockLength - 2, _transfer!.Size - Math.Min(_transfer.Offset, _transfer.Size));
            var block = new byte[length];
            for (var i = 0; i < length; i++)
                block[i] = _memory.GetValueOrDefault(_transfer.Address + _transfer.Offset++);
            return block;
        }
    }
}
