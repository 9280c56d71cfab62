/*
 * Wraps a data link and keeps it alive with a timer that fires every 4 s, sending a fixed message
 * and then reading one reply frame with a 1 s timeout. The timer is not started at construction;
 * it first starts after a read or send through the wrapper. Each read or send pauses the timer and
 * restarts it afterwards, so the 4 s countdown begins again after every exchange. The first send
 * whose third byte is 0x0B sets a latch, and the timer is then left stopped for the wrapper's
 * lifetime.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using DiveCANNetwork.DiveCAN;

namespace QUARAREL.Device.Communication.DataLink
{
    public class DataLinkKeepAlive : IDeviceDataLink, IDisposable
    {
        private readonly IDeviceDataLink _dataLink;
        const double KEEP_ALIVE_TIME_MS = 4000;

        private readonly System.Timers.Timer _keepAliveTimer = new System.Timers.Timer()
        {
            Interval = KEEP_ALIVE_TIME_MS
        };
        private readonly byte[] _keepAliveMsgSN = new byte[] { 0xFF, 0x80, 0x04, 0x00, 0x22, 0x80, 0x10, 0xC0 };
        /// <summary>
        /// Set once and never cleared; while it is set, PauseTimer and RestartTimer do nothing.
        /// </summary>
        private bool _sendingFirmware;
        private bool _disconnected;

        public int ConnectionKind => _dataLink.ConnectionKind;
        public int ConnectionProtocol => _dataLink.ConnectionProtocol;
        public int BlocksReady => _dataLink.BlocksReady;

        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnBlockReady;

        public DataLinkKeepAlive(IDeviceDataLink dataLink)
        {
            _dataLink = dataLink;
            // Block-ready is passed on with the inner link as the sender, not this wrapper.
            _dataLink.OnBlockReady += (sender, args) =>
            {
                Logging.Logger.Debug($"DataLinkKeepAlive.OnBlockReady {sender} {args}");
                OnBlockReady?.Invoke(sender, args);
            };
            // The timer is stopped and disposed on disconnect, so this wrapper sends no more
            // keep-alives afterwards and later reads and sends leave it stopped.
            _dataLink.OnDeviceDisconnected += (sender, data) =>
            {
                _disconnected = true;
                _keepAliveTimer.Stop();
                _keepAliveTimer.Dispose();
                OnDeviceDisconnected?.Invoke(sender, data);
            };

            _keepAliveTimer.Elapsed += OnKeepAliveRaiseEvent;
        }

        void PauseTimer()
        {
            if (_sendingFirmware) return;
            _keepAliveTimer.Stop();
            _keepAliveTimer.Enabled = false;
            // With AutoReset false, a later Start fires the timer only once until RestartTimer
            // sets AutoReset back to true.
            _keepAliveTimer.AutoReset = false;
        }

        void RestartTimer()
        {
            if (_sendingFirmware || _disconnected) return;
            // Stop followed by Start restarts the full 4 s interval rather than resuming the old
            // countdown.
            _keepAliveTimer.Stop();
            _keepAliveTimer.Start();
            _keepAliveTimer.Enabled = true;
            _keepAliveTimer.AutoReset = true;
        }

        public Task<Discovery.DisconnectDeviceResult> Disconnect()
        {
            // The timer is not stopped here; that happens only when the inner link raises its
            // disconnect event.
            return _dataLink.Disconnect();
        }

        /// <summary>
        /// The timer is restarted when the read finishes, so no keep-alive reads while it waits.
        /// </summary>
        public async Task<DataLinkReadResult<byte[]>> ReadFrameAsync(int timeoutMs)
        {
            PauseTimer();
            var result = await _dataLink.ReadFrameAsync(timeoutMs);
            RestartTimer();
            return result;
        }

        public Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            PauseTimer();
            // The check comes after the pause, so the send that sets the latch leaves the timer
            // stopped, since RestartTimer then returns early.
            if (!_sendingFirmware && IsSendDataBytes(bytes))
            {
                _sendingFirmware = true;
            }
            // The inner task is returned without being awaited, so RestartTimer runs as soon as
            // the inner send yields, not when it finishes.
            var result = _dataLink.SendAsync(bytes);
            RestartTimer();
            return result;
        }

        bool IsSendDataBytes(byte[] bytes)
        {
            // Needs at least three bytes; shorter messages never count as firmware data.
            return bytes.Length >= 3 && bytes[2] == 0x0B;
        }

        async void OnKeepAliveRaiseEvent(object o, ElapsedEventArgs elapsedEventArgs)
        {
            // These calls go straight to the inner link and skip PauseTimer, so the timer keeps
            // counting while they run.
            await _dataLink.SendAsync(_keepAliveMsgSN);
            await _dataLink.ReadFrameAsync(1000);
        }

        public void Dispose()
        {
            _keepAliveTimer.Stop();
            _keepAliveTimer.Dispose();
        }

        public IDiveCANLinkMessage ParseMessage(byte[] message)
        {
            return _dataLink.ParseMessage(message);
        }
    }
}
