/*
 * Sends and receives whole byte blocks over a channel that a profile object supplies along with
 * its chunker, receive buffer and parser. SendAsync splits outgoing bytes with the profile's
 * chunker at the channel's block size and writes the chunks in order. Incoming channel data is fed
 * to the profile's receive buffer. When that buffer reports a complete block, the block is queued
 * under a lock and OnBlockReady is raised. ReadFrameAsync polls that queue, oldest block first,
 * until its timeout runs out, and a device-disconnect event unhooks both channel handlers before
 * it is passed on.
 */
using QUARAREL.Device.Communication.Common.Responses;
using DiveCANNetwork.DiveCAN;
using QUARAREL.Device.Communication.Discovery;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QUARAREL.Logging;
using System.Linq;
using QUARAREL.Device.Communication.ProtocolChunking;

namespace QUARAREL.Device.Communication.DataLink
{
    public class DCCPDataLink : IDeviceDataLink
    {
        public const int TASK_DELAY_MS = 100;
        /// <summary>
        /// Error code returned when the chunker produces no chunks, for example when
        /// DiveCanDccp2Chunker is given empty data.
        /// </summary>
        public const int CHUNK_FAIL = 13;
        
        public int ConnectionKind { get; }
        public int ConnectionProtocol { get; }
        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does
        /// nothing instead of throwing.
        /// </summary>
        public event EventHandler<string> OnDeviceDisconnected = (a,b) => { };
        public event EventHandler OnBlockReady = (a,b) => { };
        public int BlocksReady => _btFrameBuffer.Count;

        private readonly IDccpDataLinkProfile _profile;
        private readonly object _btFrameBufferLock = new object();
        /// <summary>
        /// Blocks queue in arrival order; the oldest block sits at index 0 and is the next one
        /// ReadFrameAsync returns.
        /// </summary>
        private List<byte[]> _btFrameBuffer = new List<byte[]>();

        public DCCPDataLink(IDccpDataLinkProfile profile)
        {
            _profile = profile;
            ConnectionProtocol = _profile.ConnectionProtocol;
            ConnectionKind = _profile.ConnectionKind;
            // The handlers are attached at construction, so data that arrives before the first
            // read is already buffered.
            _profile.Channel.DataReceived += OnDataReceived;
            _profile.Channel.DeviceDisconnected += OnChannelDeviceDisconnected;
        }

        /// <summary>
        /// Unhooking both handlers stops any further buffering for this link before the device id
        /// is passed to subscribers.
        /// </summary>
        private void OnChannelDeviceDisconnected(object sender, string deviceId)
        {
            _profile.Channel.DataReceived -= OnDataReceived;
            _profile.Channel.DeviceDisconnected -= OnChannelDeviceDisconnected;
            OnDeviceDisconnected?.Invoke(this, deviceId);
        }

        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            Logger.Debug($"BtleDccpDataLink.Send: {bytes.ToHexString()}");
            List<byte[]> chunks = _profile.Chunker.ChunkData(bytes, _profile.Channel.MaxBlockSize);
            if (chunks.Count <= 0)
            {
                return new DataLinkSendResult() { Success = false, ErrorMessage = "[DataLink] Data Not Chunked", ErrorCode = DCCPDataLink.CHUNK_FAIL };
            }
            // Each chunk is awaited before the next is written, so chunks go out in order; on a
            // failure the chunks already written stay sent and the channel's own result is
            // returned unchanged.
            foreach (var chunk in chunks)
            {
                Logger.Spam($"BtleDccpDataLink.SendChunk: {chunk.ToHexString()}");
                var result = await _profile.Channel.WriteAsync(chunk);

                if (result == null)
                {
                    return new DataLinkSendResult
                    {
                        Success = false,
                        ErrorMessage = "[DataLink] Channel returned null write result",
                        ErrorCode = (int)RESPONSE_ERROR_STATUS.BLUETOOTH_ERROR,
                    };
                }

                if (!result.Success)
                {
                    return result;
                }
            }
            return new DataLinkSendResult() { Success = true };
        }


        /// <summary>
        /// Polls every TASK_DELAY_MS. With timeoutMs 250 the queue is checked at about 0, 100 and
        /// 200 ms before the timeout result is returned; with a timeout of 0 or less the queue is
        /// never checked at all.
        /// </summary>
        public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
        {
            var endTime = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < endTime)
            {
                // OnDataReceived adds to the same list from the channel's event, so both the check
                // and the removal happen under the lock.
                lock (_btFrameBufferLock)
                {
                    if (_btFrameBuffer.Count > 0)
                    {
                        var retVal = _btFrameBuffer[0];
                        _btFrameBuffer.RemoveAt(0);
                        return new DataLinkReadResult<byte[]>
                        {
                            Success = true,
                            Data = retVal,
                        };
                    }
                }
                // The wait happens outside the lock, so arriving data can be queued meanwhile.
                await Task.Delay(TASK_DELAY_MS);
            }

            return new DataLinkReadResult<byte[]>()
            {
                ErrorMessage = "Timeout exceeded",
                Success = false,
                ErrorCode = (int)RESPONSE_ERROR_STATUS.TIMEOUT
            };
        }

        private void OnDataReceived(object sender, byte[] bytes)
        {
            Logger.Spam($"BtleDccpDataLink.OnData: {bytes.ToHexString()}");
            // Every raw packet goes to the receive buffer, but a block is taken only after the
            // buffer reports it complete.
            _profile.ReceiveBuffer.OnData(bytes);
            if (!_profile.ReceiveBuffer.Complete)
            {
                return;
            }
            lock (_btFrameBufferLock)
            {
                _btFrameBuffer.Add(_profile.ReceiveBuffer.Data);
                // The reset happens in the same locked step as the copy, so the next packet starts
                // a new block.
                _profile.ReceiveBuffer.Reset();
            }
            OnBlockReady?.Invoke(this, EventArgs.Empty);
            // This logs only the last packet of the block, not the whole assembled block.
            Logger.Spam($"BtleDccpDataLink.BlockReady: {bytes.ToHexString()}");
        }

        /// <summary>
        /// Only DataReceived is unhooked here; the disconnect handler stays attached, so the
        /// channel's disconnect notification still reaches OnDeviceDisconnected.
        /// </summary>
        public async Task<DisconnectDeviceResult> Disconnect()
        {
            _profile.Channel.DataReceived -= OnDataReceived;

            return await _profile.Channel.DisconnectAsync();
        }

        public IDiveCANLinkMessage ParseMessage(byte[] bytes)
        {
            return _profile.MessageParser.ParseMessage(bytes);
        }
    }

    public class BtleDccpDataLink : DCCPDataLink
    {
        public BtleDccpDataLink(IDccpDataLinkProfile profile) : base(profile) { }
    }

    /// <summary>
    /// Bundles the channel, receive buffer, chunker, parser and the two connection values that
    /// DCCPDataLink reads; the connection kind defaults to Ble.
    /// </summary>
    public class DccpDataLinkProfile : IDccpDataLinkProfile
    {
        public IDataLinkChannel Channel { get; }
        public IChunkedReceiveBuffer ReceiveBuffer { get; }
        public IChunker Chunker { get; }
        public IDataLinkMessageParser MessageParser { get; }
        public int ConnectionProtocol { get; }
        public int ConnectionKind { get; }

        public DccpDataLinkProfile(
            IDataLinkChannel channel,
            IChunkedReceiveBuffer receiveBuffer,
            IChunker chunker,
            IDataLinkMessageParser messageParser,
            int connectionProtocol,
            int connectionKind = (int)ConnectionKindEnum.Ble
        )
        {
            Channel = channel;
            ReceiveBuffer = receiveBuffer;
            Chunker = chunker;
            MessageParser = messageParser;
            ConnectionProtocol = connectionProtocol;
            ConnectionKind = connectionKind;
        }
    }
}
