/*
 * Carries byte frames between the program and a Bluetooth Classic device over a stream socket. The
 * constructor starts a background loop that gathers incoming bytes into a chunk and cuts frames
 * out of it at each SLIP end byte. Each frame goes into a locked list and raises OnBlockReady.
 * ReadFrameAsync polls that list and hands out frames oldest first, while SendAsync writes
 * directly to the socket. Disconnect sets a shared flag that stops both the loop and pending
 * reads, and a status change on the device raises OnDeviceDisconnected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.Discovery;
using DiveCANNetwork.DiveCAN;

namespace QUARAREL.Device.Communication.Windows10.DataLinks
{
    public class BluetoothClassicDataLink : IDeviceDataLink
    {
        /// <summary>
        /// This is the polling interval of ReadFrameAsync, so a frame that arrives just after a
        /// check can wait up to this long before it is returned.
        /// </summary>
        public const int TASK_DELAY_MS = 100;

        public event EventHandler<string> OnDeviceDisconnected = delegate {};
        public event EventHandler OnBlockReady = delegate {};

        public const byte SLIP_END = 0xC0;
        private readonly StreamSocket _socket;
        private readonly BluetoothDevice _btDevice;
        private readonly DataReader _reader;
        private readonly DataWriter _writer;
        
        /// <summary>
        /// Guards the frame list, which the read loop's task and ReadFrameAsync callers both use;
        /// the chunk is touched only by the read loop.
        /// </summary>
        private readonly object _btFrameBufferLock = new object();
        private readonly List<byte[]> _btFrameBuffer = new List<byte[]>();
        private readonly List<byte> _btFrameBufferChunk = new List<byte>();
        private bool _disposed;
        public int ConnectionKind => (int)ConnectionKindEnum.Classic;
        public int ConnectionProtocol => Communication.ConnectionProtocol.Dccp1;
        /// <summary>
        /// Counts frames that are stored but not yet taken by ReadFrameAsync.
        /// </summary>
        public int BlocksReady => _btFrameBuffer.Count;
        public BluetoothClassicDataLink(BluetoothDevice btDevice, StreamSocket socket)
        {
            _btDevice = btDevice;
            _socket = socket;
            _reader = new DataReader(_socket.InputStream);
            _writer = new DataWriter(_socket.OutputStream);
            // Partial lets LoadAsync finish with fewer bytes than requested, so a read returns as
            // soon as any data arrives instead of waiting for all 256 bytes.
            _reader.InputStreamOptions = InputStreamOptions.Partial;

            // The loop runs on a pool task that is never awaited, so exceptions and completion are
            // not seen by the caller.
            Task.Run(async () =>
            {
                await readLoop();
            });

            _btDevice.ConnectionStatusChanged += (sender, args) =>
            {
                if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    // The address is formatted as uppercase hex with no separators and no leading
                    // zeros.
                    OnDeviceDisconnected?.Invoke(this,_btDevice.BluetoothAddress.ToString("X"));
                }
            };
        }

        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            try
            {
                _writer.WriteBytes(bytes);
                // StoreAsync pushes the buffered bytes out to the socket, and a failure in either
                // call becomes a failed result instead of an exception.
                await _writer.StoreAsync();
            }
            catch (Exception e)
            {
                return new DataLinkSendResult
                {
                    Success = false,
                    ErrorMessage = $"Exception sending: {e}",
                    ErrorCode = (int)ErrorCode.EXCEPTION_SEND_FAILED
                };
            }
            return new DataLinkSendResult
            {
                Success = true
            };
        }

        public async Task readLoop()
        {
            // The loop ends once the link is disconnected, the status leaves Connected or a read
            // fails; bytes still in the chunk without an end marker are never delivered.
            while (!_disposed && _btDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                uint charCount = 256;
                var data = new List<byte>();
                try
                {
                    await _reader.LoadAsync(charCount);
                    // Takes every byte the load delivered, which may be anywhere from 1 to 256
                    // bytes.
                    var receivedBytes = _reader.ReadBuffer(_reader.UnconsumedBufferLength).ToArray();
                    data.AddRange(receivedBytes);
                }
                catch (Exception) { break; }
                
                if (data.Count != 0)
                {
                    _btFrameBufferChunk.AddRange(data);
                    // Each SLIP_END after at least one byte closes a frame, so one read may store
                    // several; bytes after the last one wait in the chunk for the next read.
                    int end;
                    // The search starts at index 1, so an end byte at position 0 opens a frame
                    // rather than closing an empty one. For example, C0 01 02 C0 05 gives end 3,
                    // stores C0 01 02 C0 with both markers, and leaves 05 in the chunk.
                    while (_btFrameBufferChunk.Count > 0 && (end = _btFrameBufferChunk.IndexOf(SLIP_END, 1)) > 0)
                    {
                        lock (_btFrameBufferLock)
                        {
                            _btFrameBuffer.Add(_btFrameBufferChunk.GetRange(0, end + 1).ToArray());
                            _btFrameBufferChunk.RemoveRange(0, end + 1);
                        }
                        // Raised after the lock is released, once per stored frame, so a handler
                        // that takes frames from another thread does not wait on the loop.
                        OnBlockReady?.Invoke(this, EventArgs.Empty);
                        data = null;
                    }
                }
            }
        }

        public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
        {
            var start = DateTime.Now;
            // With a timeout of zero or less, the loop body never runs, so the method reports a
            // timeout without looking at the buffer.
            while (DateTime.Now - start < TimeSpan.FromMilliseconds(timeoutMs))
            {
                lock (_btFrameBufferLock)
                {
                    // Stored frames are returned before the disconnect check, so frames received
                    // before a disconnect can still be drained.
                    if (_btFrameBuffer.Count > 0)
                    {
                        var result = _btFrameBuffer[0];
                        _btFrameBuffer.RemoveAt(0);
                        return new DataLinkReadResult<byte[]>
                        {
                            Success = true,
                            Data = result
                        };
                    }
                    if (_disposed || _btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    {
                        return new DataLinkReadResult<byte[]>
                        {
                            ErrorMessage = "Dive Computer Disconnected",
                            Success = false,
                            ErrorCode = (int)ErrorCode.DEVICE_DISCONNECTED,
                        };
                    }
                }

                await Task.Delay(TASK_DELAY_MS);
            }
            return new DataLinkReadResult<byte[]>
            {
                ErrorMessage = "Timeout exceeded",
                Success = false,
                ErrorCode = (int)ErrorCode.TIMEOUT_EXCEEDED
            };
        }

        public async Task<DisconnectDeviceResult> Disconnect()
        {
            // A second call reports failure rather than succeeding again.
            if (_disposed || _btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                return new DisconnectDeviceResult
                {
                    Success =  false,
                    ErrorMessage = "Computer Already Disconnected",
                    ErrorCode = (int)ErrorCode.COMPUTER_DISCONNECTED
                };
            }
            // The flag is set first, so no status is read from the disposed device.
            _disposed = true;
            _btDevice.Dispose();

            return new DisconnectDeviceResult
            {
                Success = true
            };
        }
        public IDiveCANLinkMessage ParseMessage(byte[] message)
        {
            // Parses with the DCCP1 message format, matching the ConnectionProtocol this link
            // reports.
            return DiveCANLinkMessageDCCP1.Parse(message);
        }
    }
}
