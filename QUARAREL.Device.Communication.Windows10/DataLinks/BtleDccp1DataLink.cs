/*
 * Carries bytes to and from a dive computer over one Bluetooth LE GATT characteristic that is used
 * for both writing and notifications. Outgoing data is split into chunks sized from the session's
 * maximum PDU, and the chunks are written in order without response. Each incoming notification
 * goes into a reassembly buffer. When the buffer reports a complete block, the block is queued
 * under a lock and OnBlockReady is raised. ReadFrameAsync polls that queue until a block arrives,
 * the device disconnects or the deadline passes. Disconnect detaches the notification handler,
 * clears the characteristic and disposes the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.ProtocolChunking;
using QUARAREL.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using QUARAREL.Device.Communication.Discovery;
using DiveCANNetwork.DiveCAN;

namespace QUARAREL.Device.Communication.Windows10.DataLinks
{
    public class BtleDccp1DataLink : IDeviceDataLink
    {
        /// <summary>
        /// Returned by SendAsync when chunking produces no chunks for the given bytes.
        /// </summary>
        public const int CHUNK_FAIL = 13;
        public const int TASK_DELAY_MS = 100;
        /// <summary>
        /// Upper bound on the chunk size used for the Dccp1 protocol; ChunkForSend subtracts two
        /// from the smaller of this and the session's maximum PDU.
        /// </summary>
        public const int DIVECAN_MAX_MTU_WITH_HEADER = 61;

        /// <summary>
        /// Guards _btFrameBuffer, which the notification handler fills and ReadFrameAsync drains,
        /// possibly on different threads.
        /// </summary>
        private readonly object _btFrameBufferLock = new object();
        private List<byte[]> _btFrameBuffer = new List<byte[]>();

        //Protocol Handlers
        private DiveCanDccp1ReceiveBuffer _receiveBuffer = new DiveCanDccp1ReceiveBuffer();
        
        private BluetoothLEDevice _bluetoothLEDevice;
        private GattCharacteristic _dualChannelCharacteristic = null;

        //Events

        public event EventHandler<string> OnDeviceDisconnected = (c, s) => { };

        /// <summary>
        /// Raised once per completed block, after the block is already in the queue, so a handler
        /// can call ReadFrameAsync and get it at once.
        /// </summary>
        public event EventHandler OnBlockReady = (c, s) => { };

        public int ConnectionProtocol { get; }

        public int ConnectionKind { get { return (int)DiveComputerConnectionKind.DcBtle; } }

        /// <summary>
        /// Number of complete blocks waiting to be taken by ReadFrameAsync.
        /// </summary>
        public int BlocksReady { get { return _btFrameBuffer.Count; } }

        public BtleDccp1DataLink(BluetoothLEDevice bluetoothLEDevice, int connectionProtocol, GattCharacteristic gattCharacteristic)
        {
            _bluetoothLEDevice = bluetoothLEDevice;
            _dualChannelCharacteristic = gattCharacteristic;
            ConnectionProtocol = connectionProtocol;

            // Both handlers are attached here; DisconnectCallback removes the first and Disconnect
            // the second.
            _bluetoothLEDevice.ConnectionStatusChanged += DisconnectCallback;
            _dualChannelCharacteristic.ValueChanged += OnBtleValueChanged;
        }

        /// <summary>
        /// Ignores every status change except Disconnected, then unsubscribes itself, so the
        /// disconnect event fires at most once for this subscription.
        /// </summary>
        public void DisconnectCallback(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus != BluetoothConnectionStatus.Disconnected) return;

            // The Bluetooth address is passed as uppercase hexadecimal with no separators.
            OnDeviceDisconnected?.Invoke(this, sender.BluetoothAddress.ToString("X"));
            sender.ConnectionStatusChanged -= DisconnectCallback;
        }

        /// <summary>
        /// Sends data to the dive computer
        /// 
        /// Exit Codes:
        /// 9	DataLinkFailure	"Device is disconnected. Cannot send data"
        /// 13	DataLinkFailure	"[DataLink] Data Not Chunked"
        /// </summary>
        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            Logging.Logger.Spam("Sending: " + bytes.ToHexString());

            // CONNECTION CONFIRMATION
            if(_bluetoothLEDevice == null || _dualChannelCharacteristic == null)
            {
                // Code 9 is reached here, for example, after Disconnect has set the characteristic
                // to null.
                return new DataLinkSendResult(){
                    Success = false,
                    ErrorCode = 9,
                    ErrorMessage = "Device is disconnected. Cannot send data"
                };
            }
            // FORMAT DATA INTO PIECES:
            var chunks = ChunkForSend(bytes);

            // MAKE SURE DATA IS IN CHUNKS. READY TO SEND
            if (chunks.Count <= 0)
            {
                return new DataLinkSendResult()
                {
                    Success = false,
                    ErrorMessage = "[DataLink] Data Not Chunked",
                    ErrorCode = CHUNK_FAIL
                };
            }
            // Each byte array is wrapped as a WinRT IBuffer so that it can be handed to
            // WriteValueAsync.
            var chunkedBuffers = chunks.Select(x => x.AsBuffer()).ToList();
            // Chunks are sent strictly in order. The first failed write returns at once, and
            // chunks written before it are not undone, so the peer may have received part of the
            // message.
            foreach(var b in chunkedBuffers)
            {
                var gattCommunicationStatus = await _dualChannelCharacteristic.WriteValueAsync(b, GattWriteOption.WriteWithoutResponse);
                var sendFail = CreateSendFailure(gattCommunicationStatus);
                if (sendFail != null) return sendFail;
            }

            // If we make it to this point in the code, we sucessfully sent the data.
            return new DataLinkSendResult()
            {
                Success = true
            };
        }

        private List<byte[]> ChunkForSend(byte[] bytes)
        {
            if (ConnectionProtocol == Communication.ConnectionProtocol.Dccp1)
            {
                // Worked example: with a MaxPduSize of 247, Math.Min gives 61 and the payload size
                // is 59. With a MaxPduSize of 23, the payload size is 21.
                var payloadSize = Math.Min(
                    DIVECAN_MAX_MTU_WITH_HEADER, 
                    _dualChannelCharacteristic.Service.Session.MaxPduSize) - 2;
                return DiveCanDccp1Chunker.ChunkData(bytes, payloadSize);

            }
            else
            {
                // Protocols other than Dccp1 use the full MaxPduSize with no cap and no two-byte
                // deduction.
                return DiveCanDccp1Chunker.ChunkData(bytes, _dualChannelCharacteristic.Service.Session.MaxPduSize);
            }
        }

        /// <summary>
        /// A null result means the write succeeded and SendAsync moves on to the next chunk. Any
        /// status not listed here throws instead of returning a failure result.
        /// </summary>
        private static DataLinkSendResult CreateSendFailure(GattCommunicationStatus status)
        {
            switch (status)
            {
                case GattCommunicationStatus.Success:
                    return null;

                case GattCommunicationStatus.Unreachable:
                    return new DataLinkSendResult()
                    {
                        Success = false,
                        ErrorMessage = "[DataLink] Device is unreachable",
                        ErrorCode = ExitCodes.DataLinkRead
                    };

                case GattCommunicationStatus.ProtocolError:
                    return new DataLinkSendResult()
                    {
                        Success = false,
                        ErrorMessage = "[DataLink] Protocol Error",
                        ErrorCode = ExitCodes.DataLinkCommunicationException
                    };

                case GattCommunicationStatus.AccessDenied:
                    return new DataLinkSendResult()
                    {
                        Success = false,
                        ErrorMessage = "[DataLink] Access Denied",
                        ErrorCode = ExitCodes.DataLinkNoPermission
                    };

                default:
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
        {
            // The deadline is computed once from the wall clock. With a timeout of zero or less
            // the loop never runs, so a timeout is returned even when blocks are already queued.
            DateTime endTime = DateTime.Now.AddMilliseconds(timeoutMs);

            while (DateTime.Now < endTime)
            {
                lock (_btFrameBufferLock)
                {
                    if (_btFrameBuffer.Count > 0)
                    {
                        // Blocks are returned oldest first, in the order their notifications
                        // completed.
                        byte[] buffer = _btFrameBuffer[0];
                        _btFrameBuffer.RemoveAt(0);

                        return new DataLinkReadResult<byte[]>()
                        {
                            Success = true,
                            Data = buffer
                        };
                    }

                    /////// because there is no buffer right now we need to check to see if 
                    /////// the dive computer we are talking to disconnected
                    if (_bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    {
                        // The connection status is checked only when the queue is empty, so blocks
                        // received before a disconnect can still be read out afterwards.
                        return new DataLinkReadResult<byte[]>()
                        {
                            ErrorMessage = "Dive Computer Disconnected",
                            Success = false,
                            ErrorCode = 11
                        };
                    }
                }
                // The delay runs outside the lock so that the notification handler can add blocks
                // while this method waits. Each poll is about 100 ms apart.
                await Task.Delay(TASK_DELAY_MS);
            }

            // Timed out
            return new DataLinkReadResult<byte[]>()
            {
                ErrorMessage = ExitCodes.TimeOutErrorString,
                Success = false,
                ErrorCode = ExitCodes.TimeOutErrorCode
            };
        }

        /// <summary>
        /// Runs for every notification on the characteristic. Bytes accumulate in _receiveBuffer
        /// until it reports Complete, and only then is a block queued.
        /// </summary>
        private void OnBtleValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = args.CharacteristicValue.ToArray();
            QUARAREL.Logging.Logger.Spam($@"DCCP1DataLink.OnValue: {bytes.ToHexString()}");
            _receiveBuffer.OnData(bytes);

            if (!_receiveBuffer.Complete) return;

            // The completed block is queued before Reset, so the next notification starts a new
            // block in the same receive buffer.
            lock (_btFrameBufferLock) _btFrameBuffer.Add(_receiveBuffer.Data); //we have a complete block, so buffer it until someone wants it and reset the buffer for the next block
            _receiveBuffer.Reset();

            // Exceptions thrown by subscribers are logged and not passed back into the GATT
            // notification callback. The logged bytes are those of the last notification only, not
            // the whole block.
            try
            {
                OnBlockReady?.Invoke(this, EventArgs.Empty);
                Logging.Logger.Spam($"BlockReady[{OnBlockReady?.GetInvocationList().Length}]: {bytes.ToHexString()}");
            }
            catch (Exception exc)
            {
                Logging.Logger.Error($"BlockReady Exception: {bytes.ToHexString()}\n{exc}");
            }
        }

        public async Task<DisconnectDeviceResult> Disconnect()
        {
            // The characteristic is unhooked and cleared before the status check, so after
            // Disconnect, even one that reports already disconnected, SendAsync can no longer write.
            if (_dualChannelCharacteristic != null)
                _dualChannelCharacteristic.ValueChanged -= OnBtleValueChanged;
            _dualChannelCharacteristic = null;

            // When the device already reports Disconnected, a failure result is returned and the
            // device is not disposed.
            if (_bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                return new DisconnectDeviceResult()
                {
                    Success = false,
                    ErrorMessage = "Computer Already Disconnected",
                    ErrorCode = ExitCodes.DataLinkComputerAlreadyDisconnected
                };
            }

            _bluetoothLEDevice.Dispose();

            return new DisconnectDeviceResult()
            {
                Success = true,
            };
        }

        /// <summary>
        /// Parsing is handed entirely to the DCCP1 link message parser; the data link keeps no
        /// state for it.
        /// </summary>
        public IDiveCANLinkMessage ParseMessage(byte[] message)
        {
            return DiveCANLinkMessageDCCP1.Parse(message);
        }
    }
}
