/*
 * Shares one serial port between callers and opens it lazily. Read, Write, DiscardInBuffer and
 * TryOpen each call InternalOpen under lock (this). InternalOpen builds and opens a port from the
 * current settings when there is none or when SetSettings has asked for a reset. When one of the
 * I/O calls fails, InternalClose disposes and clears the port before the error is rethrown, so the
 * next call tries a fresh open.
 */
namespace FrequencyConverterMonitor
{
    using System;
    using System.IO.Ports;

    public class SerialPortContener: IDisposable
    {
        protected SerialPort _port;
        protected SerialPortSettings _settings;
        /// <summary>
        /// Set by SetSettings; the next InternalOpen closes the old port so the new settings take
        /// effect.
        /// </summary>
        protected bool _reset;
        protected bool _isOpen;
        protected MainWindow _main;
        public SerialPortContener(MainWindow main)
        {
            _main = main;
        }
        public SerialPortContener(MainWindow main, SerialPortSettings settings)
        {
            _main = main;
            // Cloned so later edits to the caller's settings object reach the port only through
            // SetSettings.
            _settings = settings.Clone();
        }
        public SerialPortContener(SerialPort port)
        {
            // Uses the given port as is; _settings and _main stay unset in this form.
            this._port = port;
        }
        public void SetSettings(SerialPortSettings settings)
        {
            lock (this)
            {
                _settings = settings.Clone();
                _reset = true;
            }
        }
        private void InternalOpen()
        {
            if (_reset && _port != null)
            {
                _port.Close();
                _port = null;
            }
            _reset = false;

            if (_port == null)
            {
                try
                {
                    _port = new SerialPort(_settings.Port, _settings.Speed, _settings.Parity, _settings.DataBits, _settings.StopBits);
                    _port.Handshake = _settings.HandShake;
                    // Timeouts are in milliseconds; a read or write waiting over 2 s throws, and
                    // the calling method then closes the port.
                    _port.ReadTimeout = 2000;
                    _port.WriteTimeout = 2000;
                    _port.Open();
                    _main.WriteOpenPort(_port);
                    _isOpen = true;
                }
                catch
                {
                    _isOpen = false;
                    // The half-built port is disposed and cleared before rethrow; any error from
                    // Dispose is swallowed so the original one propagates.
                    try
                    {
                        _port.Dispose();
                    }
                    catch
                    {
                    }
                    _port = null;
                    throw;
                }
            }
        }
        private void InternalClose()
        {
            // lock is re-entrant, so calling this from inside Read or Write on the same thread
            // does not block.
            lock (this)
            {
                _isOpen = false;
                try
                {
                    _port.Dispose();
                }
                catch
                {
                }
                _port = null;
            }
        }
        public void Open()
        {
        }
        public void Close()
        {
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                try
                {
                    InternalOpen();
                    return _port.Read(buffer, offset, count);
                }
                catch
                {
                    // Any error, a timeout included, drops the port so the next call reopens it
                    // with the current settings.
                    InternalClose();
                    throw;
                }
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                try
                {
                    InternalOpen();
                    _port.Write(buffer, offset, count);
                }
                catch
                {
                    InternalClose();
                    throw;
                }
            }
        }

        public void DiscardInBuffer()
        {
            lock (this)
            {
                try
                {
                    InternalOpen();
                    _port.DiscardInBuffer();
                }
                catch
                {
                    InternalClose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Shares the I/O lock, so disposal never runs in the middle of a read or write.
            lock (this)
            {
                if(_port!=null)
                {
                    _port.Close();
                    _port.Dispose();
                }
                _isOpen = false;
            }
        }

        internal void TryOpen()
        {
            // Opens eagerly so a caller sees an open error at once; InternalOpen has already
            // cleaned up when it propagates.
            lock (this)
            {
                InternalOpen();
            }
        }
    }
}
