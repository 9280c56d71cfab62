/*
 * Carries byte messages to and from a device over Bluetooth LE GATT, splitting outgoing data into
 * chunks and reassembling incoming notifications into whole frames. The constructor subscribes to
 * the device's connection-status event and to notifications on the listener characteristic. Each
 * notification goes into a receive buffer; when that buffer reports a complete frame, the frame is
 * moved into a lock-guarded list and OnBlockReady is raised. ReadFrameAsync takes frames from that
 * list by polling. Disconnect, a Disconnected status event and direct calls all end in Dispose,
 * which sets the _disposed flag that sending and reading check.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using DiveCANNetwork.DiveCAN;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Discovery;
using QUARAREL.Device.Communication.ProtocolChunking;
using QUARAREL.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace QUARAREL.Device.Communication.Windows10.DataLinks;

public class BtleDccp2DataLink : IDeviceDataLink, IDisposable
{
    /// <summary>
    /// Error code returned by SendAsync when the chunker produces no chunks.
    /// </summary>
    public const int CHUNK_FAIL = 13;
    /// <summary>
    /// Sleep between polls of the frame list in ReadFrameAsync.
    /// </summary>
    public const int TASK_DELAY_MS = 100;
    public const int HEADER_OFFSET_BYTES = 0;
    /// <summary>
    /// Gathers notification pieces until Complete is true; it is Reset after each finished frame is
    /// queued.
    /// </summary>
    private IChunkedReceiveBuffer _receiveBuffer;

    public int ConnectionKind => (int)ConnectionKindEnum.LINKED;
    public int ConnectionProtocol => (int)ConnectionProtocolEnum.DCCP2;

    public event EventHandler<string>   OnDeviceDisconnected = (c, s) => { };
    public event EventHandler           OnBlockReady         = (c, s) => { };

    /// <summary>
    /// Number of assembled frames waiting to be read.
    /// </summary>
    public int    BlocksReady => _btFrameBuffer.Count;

    /// <summary>
    /// Guards _btFrameBuffer, which the notification handler adds to and ReadFrameAsync removes
    /// from.
    /// </summary>
    private readonly  object                     _btFrameBufferLock = new();
    /// <summary>
    /// Frames in arrival order; readers take from index 0.
    /// </summary>
    private           List<byte[]>               _btFrameBuffer     = new();
    /// <summary>
    /// First 8 hex characters of a new GUID, used only to tell instances apart in log lines.
    /// </summary>
    private readonly  string                     _instanceId        = Guid.NewGuid().ToString("N")[..8];
    private           BluetoothLEDevice          _bluetoothLEDevice;
    private           GattCharacteristic         _writeCharacteristic;
    private           GattCharacteristic         _listenerCharacteristic;
    /// <summary>
    /// Set once by Dispose; after that, sends fail, reads report a disconnect, and further Dispose
    /// calls return at once.
    /// </summary>
    private           bool                       _disposed;

    public BtleDccp2DataLink(BluetoothLEDevice      bluetoothLEDevice,
        GattCharacteristic gattCharacteristic,
        GattCharacteristic listenerCharacteristic)
    {
        _bluetoothLEDevice      = bluetoothLEDevice;
        _writeCharacteristic    = gattCharacteristic;
        _listenerCharacteristic = listenerCharacteristic;
        // From here on, a disconnect or an incoming notification can call back into this object.
        _bluetoothLEDevice.ConnectionStatusChanged += DisconnectCallback;
        _listenerCharacteristic.ValueChanged       += OnBtleValueChanged;
        Logger.Info($"DCCP2[{_instanceId}] ctor: device=[{_bluetoothLEDevice.DeviceId}] addr=[{_bluetoothLEDevice.BluetoothAddress:X}] readChar=[{_listenerCharacteristic.Uuid}] writeChar=[{_writeCharacteristic.Uuid}]");

        _receiveBuffer = new DiveCanDccp2ReceiveBuffer();
    }

    /// <summary>
    /// Runs on every connection-status change, but only a change to Disconnected is acted on.
    /// </summary>
    public void DisconnectCallback(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus != BluetoothConnectionStatus.Disconnected) return;
        Logger.Info($"DCCP2[{_instanceId}] ConnectionStatusChanged => Disconnected device=[{sender.DeviceId}] addr=[{sender.BluetoothAddress:X}]");
        // Subscribers receive the Bluetooth address formatted as hexadecimal text.
        OnDeviceDisconnected?.Invoke(this, sender.BluetoothAddress.ToString("X"));
        // Only this callback unhooks itself, so the disconnect that Dispose causes still reaches
        // subscribers.
        sender.ConnectionStatusChanged -= DisconnectCallback;
        // Safe to reach even if Dispose already ran, because of the _disposed check.
        Dispose();
    }

    /// <summary>
    /// Chunks the bytes, then writes each chunk in order; the result reflects the first failing
    /// chunk, or success once every chunk is written.
    /// </summary>
    public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
    {
        if (_disposed || _bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            Logger.Debug("Device is disconnected. Cannot send data");
            return new DataLinkSendResult {Success = false, ErrorCode = (int)ErrorCodeEnum.DEVICE_DISCONNECTED, ErrorMessage = "Device is disconnected. Cannot send data"};
        }

        Logger.Debug($"SendingDCCP2: {bytes.ToHexString()}");
        List<byte[]> toSend = ChunkForSend(bytes);
        // An empty chunk list is reported as CHUNK_FAIL without writing anything.
        if (toSend.Count <= 0)
            return new DataLinkSendResult {Success = false, ErrorMessage = "[DataLink] Data Not Chunked", ErrorCode = CHUNK_FAIL};

        // WinRT GATT writes take IBuffer, so each chunk is wrapped.
        List<IBuffer> buffers = toSend.Select(x => x.AsBuffer()).ToList();
        foreach (IBuffer buffer in buffers)
        {
            Logger.Spam($"SendingChunkDCCP2: {buffer.ToArray().ToHexString()}");
            // Writes without response. On a failure status, the chunks before it have already been
            // sent and the rest are skipped.
            switch (await _writeCharacteristic.WriteValueAsync(buffer, GattWriteOption.WriteWithoutResponse))
            {
                case GattCommunicationStatus.Unreachable:
                    return new DataLinkSendResult
                    {
                        Success   = false,
                        ErrorMessage = "[DataLink] Device is unreachable",
                        ErrorCode = (int)ErrorCodeEnum.DEVICE_UNREACHABLE
                    };
                case GattCommunicationStatus.ProtocolError:
                    return new DataLinkSendResult
                    {
                        Success   = false,
                        ErrorMessage = "[DataLink] Protocol Error",
                        ErrorCode = (int)ErrorCodeEnum.DEVICE_PROTOCOL_ERROR
                    };
                case GattCommunicationStatus.AccessDenied:
                    return new DataLinkSendResult
                    {
                        Success   = false,
                        ErrorMessage = "[DataLink] Access Denied",
                        ErrorCode = (int)ErrorCodeEnum.DEVICE_ACCESS_DENIED
                    };
                case GattCommunicationStatus.Success:
                    continue;
                // Any status other than the four handled ones throws instead of returning a
                // result.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        return new DataLinkSendResult {Success = true};
    }

    private List<byte[]> ChunkForSend(byte[] bytes)
    {
        // Chunk size is bounded by the GATT session's current maximum PDU size.
        return DiveCanDccp2Chunker.ChunkData(bytes, _writeCharacteristic.Service.Session.MaxPduSize);
    }

    public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
    {
        // A timeoutMs of zero or less skips the loop and returns the timeout result at once. With
        // 350, the list is checked at about 0, 100, 200 and 300 ms before timing out.
        DateTime endTime = DateTime.Now.AddMilliseconds(timeoutMs);
        while (DateTime.Now < endTime)
        {
            lock (_btFrameBufferLock)
            {
                // Check if frame is ready
                if (_btFrameBuffer.Count > 0)
                {
                    // Frames are checked before the disconnect state, so frames queued before a
                    // disconnect can still be read.
                    var frame = _btFrameBuffer[0];
                    _btFrameBuffer.RemoveAt(0);
                    return new DataLinkReadResult<byte[]>
                    {
                        Success = true,
                        Data    = frame
                    };
                }

                // Check for disconnection
                if (_disposed || _bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    return new DataLinkReadResult<byte[]>
                    {
                        ErrorMessage = "Dive Computer Disconnected",
                        Success      = false,
                        ErrorCode    = (int)ErrorCodeEnum.DEVICE_READ_DISCONNECTED
                    };
                }
            }

            // The delay happens outside the lock, so notifications can queue frames while this
            // method waits.
            await Task.Delay(TASK_DELAY_MS);
        }


        return new DataLinkReadResult<byte[]>()
        {
            ErrorMessage = "Timeout exceeded",
            Success      = false,
            ErrorCode    = (int)ErrorCodeEnum.DEVICE_READ_TIMEOUT
        };

    }

    /// <summary>
    /// Handles every GATT notification. Only the notification that completes a frame queues that
    /// frame and raises OnBlockReady.
    /// </summary>
    private async void OnBtleValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var data = args.CharacteristicValue.ToArray();
        Logger.Spam("DCCP2DataLink.OnValue: " + data.ToHexString());
        _receiveBuffer.OnData(data);

        if(!_receiveBuffer.Complete)
            return;
        
        // Adding and Reset happen together under the lock that readers also take.
        lock(_btFrameBufferLock)
        {
            _btFrameBuffer.Add(_receiveBuffer.Data);
            _receiveBuffer.Reset();
        }
        
        // Raised after the frame is queued, so a handler that reads immediately finds it.
        OnBlockReady?.Invoke(this, EventArgs.Empty);
        // Logs only the last notification piece, not the whole frame.
        Logger.Spam("BlockReady: " + data.ToHexString());
    }

    /// <summary>
    /// Turns notifications off and then disposes. If the link is already disposed or disconnected,
    /// it still disposes but returns a failure.
    /// </summary>
    public async Task<DisconnectDeviceResult> Disconnect()
    {
        if (_disposed || _bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            Dispose();
            return new DisconnectDeviceResult
            {
                Success      = false,
                ErrorMessage = "DEVICE_ALREADY_DISCONNECTED",
                ErrorCode    = (int)ErrorCodeEnum.DEVICE_ALREADY_DISCONNECTED
            };
        }

        try
        {
            // Writing None to the client configuration descriptor stops the device sending
            // notifications.
            await _listenerCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.None);
        }
        catch (Exception e)
        {
            // A failure here is logged and ignored, so Dispose still runs.
            Logger.Warn($"DCCP2[{_instanceId}] CCCD unsubscribe failed: {e.Message}");
        }

        Dispose();

        return new DisconnectDeviceResult
        {
            Success = true
        };
    }

    /// <summary>
    /// Parsing is left entirely to the DCCP2 message type.
    /// </summary>
    public IDiveCANLinkMessage ParseMessage(byte[] bytes) => DiveCANLinkMessageDCCP2.Parse(bytes);

    /// <summary>
    /// Trigger to clean up the object
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing, which lets DisconnectCallback and Disconnect both call
        // Dispose.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Services are captured before the handler is removed and anything is disposed, since
        // the characteristics reach them through their Service property.
        GattDeviceService writeServiceToDispose = _writeCharacteristic.Service;
        GattDeviceService listenerServiceToDispose   =  _listenerCharacteristic.Service;

        // Unhooking here keeps late notifications from reaching the receive buffer.
        _listenerCharacteristic.ValueChanged       -= OnBtleValueChanged;
        
        try { writeServiceToDispose?.Dispose(); }
        catch (Exception e) { Logger.Warn($"DCCP2[{_instanceId}] Write service dispose failed: {e.Message}"); }
        // Both characteristics can belong to the same service, so that service is disposed only
        // once.
        if (!ReferenceEquals(listenerServiceToDispose, writeServiceToDispose))
        {
            try { listenerServiceToDispose?.Dispose(); }
            catch (Exception e) { Logger.Warn($"DCCP2[{_instanceId}] Listener service dispose failed: {e.Message}"); }
        }
        // The device is disposed last, after both services.
        _bluetoothLEDevice.Dispose();
        GC.SuppressFinalize(this);
    }
}
