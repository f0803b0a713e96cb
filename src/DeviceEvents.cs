/*
 * Declares the connection, run-state, error and status events of a device, each paired with a
 * protected virtual raiser that derived classes call or override. Every raiser passes this as the
 * sender and uses a null-conditional invoke, so raising an event with no subscribers does nothing.
 */
using System;

namespace Connection.S7
{
    public class DeviceEvents
    {
        public event EventHandler OnDisconnected;
        public event EventHandler OnConnected;
        public event EventHandler OnStoped;
        public event EventHandler OnRunning;
        /// <summary>
        /// Subscribers receive the Exception itself as the event argument, not an EventArgs
        /// wrapper.
        /// </summary>
        public event EventHandler<Exception> OnError;
        public event EventHandler BeforeConnecting;
        public event EventHandler<bool> AfterConnecting;
        /// <summary>
        /// Carries the new status as a raw byte, passed unchanged by OnStatusChangedHandler.
        /// </summary>
        public event EventHandler<byte> OnStatusChanged;


        protected virtual void OnDisconnectedHandler(EventArgs e)
        {
            OnDisconnected?.Invoke(this, e);
        }

        protected virtual void OnConnectedHandler(EventArgs e)
        {
            OnConnected?.Invoke(this, e);
        }

        /// <summary>
        /// An override that skips the base call stops OnStatusChanged subscribers from being
        /// notified.
        /// </summary>
        protected virtual void OnStatusChangedHandler(byte newStatus)
        {
            OnStatusChanged?.Invoke(this, newStatus);
        }

        protected virtual void OnStopedHandler(EventArgs e)
        {
            OnStoped?.Invoke(this, e);
        }

        protected virtual void OnErrorHandler(Exception e)
        {
            OnError?.Invoke(this, e);
        }

        protected virtual void OnRunningHandler(EventArgs e)
        {
            OnRunning?.Invoke(this, e);
        }

        protected virtual void BeforeConnectingHandler(EventArgs e)
        {
            BeforeConnecting?.Invoke(this, e);
        }

        protected virtual void AfterConnectingHandler(bool e)
        {
            AfterConnecting?.Invoke(this, e);
        }
    }
}
