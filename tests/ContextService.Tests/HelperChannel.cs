/*
 * Gives a RecordingHelper the IContextChannel members, so a test can pass it anywhere a callback
 * channel is expected. It always reports Opened, session id "helper" and null addresses. Of its
 * events, only Closed is ever raised, and only by Close. The asynchronous open and close members
 * throw NotSupportedException.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ContextService.Tests
{
    /// <summary>
    /// Stands in for the helper's end of the duplex pipe: the channel through which the service
    /// calls the helper back.
    /// </summary>
    internal class HelperChannel : RecordingHelper, IContextChannel
    {
        public event EventHandler Closed;
        public event EventHandler Closing;
        public event EventHandler Faulted;
        public event EventHandler Opened;
        public event EventHandler Opening;

        public void Close()
        {
            // Listeners subscribed to Closed run synchronously inside this call.
            Closed?.Invoke(this, EventArgs.Empty);
        }

        public bool AllowOutputBatching { get; set; } = true;
        public IInputSession InputSession => null;
        public EndpointAddress LocalAddress => null;
        public TimeSpan OperationTimeout { get; set; }
        public IOutputSession OutputSession => null;
        public EndpointAddress RemoteAddress => null;
        public string SessionId => "helper";
        /// <summary>
        /// Stays Opened even after Close, so code that checks State never sees the channel as
        /// closed.
        /// </summary>
        public CommunicationState State => CommunicationState.Opened;
        public IExtensionCollection<IContextChannel> Extensions => null;
        public T GetProperty<T>() where T : class { return null; }
        public void Abort() { }
        /// <summary>
        /// Routes to Close() so that both overloads raise Closed.
        /// </summary>
        public void Close(TimeSpan timeout) { Close(); }
        public void Open() { }
        public void Open(TimeSpan timeout) { }
        /// <summary>
        /// Any code path that opens or closes asynchronously fails with NotSupportedException
        /// against this channel.
        /// </summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndClose(IAsyncResult result) { }
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndOpen(IAsyncResult result) { }
    }
}
