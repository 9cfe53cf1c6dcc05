// Part of the run-here loopback endpoint (stubs/NwbcProcessAgent.exe.config), not of the agent.
// Mono's WCF gives the reply to a two-way callback (TryExecStartupCmd) to whoever reads the session
// channel first, and while a client's session is idle that is the service's own receive loop, which
// drops it: the callback then waits forever. The binding element <replyRouting/> wraps the tcp
// session channels of the agent's listener and hands each message that answers a request
// (RelatesTo set) to the waiting callback and every other message to the receive loop. It also
// accepts the clients that Mono's tcp listener would leave waiting (RoutingListener.Accept).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.stubs.loopback
{
    /// <summary>
    /// The clients' side of the run-here endpoint.
    /// </summary>
    public static class Loopback
    {
        public const string Address = "net.tcp://localhost:47110/processagent";

        /// <summary>
        /// Opens a duplex channel to the endpoint, on a pool thread: a channel that Mono opens inside
        /// a synchronization context such as xunit's loses the reply to a call that waits for the
        /// two-way callbacks of other clients in the same process. Mono's tcp listener now and then
        /// leaves a new client unanswered, and Mono's open then waits for good: after 5 s that
        /// client gives way to a new one.
        /// </summary>
        public static TChannel Connect<TChannel>(object callback)
        {
            while (true)
            {
                var binding = new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue };
                var factory = new DuplexChannelFactory<TChannel>(new InstanceContext(callback), binding, Address);
                var channel = factory.CreateChannel();
                if (Task.Run(() => ((ICommunicationObject)channel).Open()).Wait(5000))
                {
                    return channel;
                }
                factory.Abort();
            }
        }
    }

    public class ReplyRoutingElement : BindingElementExtensionElement
    {
        public override Type BindingElementType => typeof(ReplyRoutingBindingElement);

        protected override BindingElement CreateBindingElement() => new ReplyRoutingBindingElement();
    }

    public class ReplyRoutingBindingElement : BindingElement
    {
        public override BindingElement Clone() => new ReplyRoutingBindingElement();

        public override T GetProperty<T>(BindingContext context) => context.GetInnerProperty<T>();

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
            => typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelListener<TChannel>();

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
            => (IChannelListener<TChannel>)new RoutingListener(context.BuildInnerChannelListener<IDuplexSessionChannel>());
    }

    internal static class Apm
    {
        public static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            var task = new Task<T>(unused => work(), state);
            if (callback != null)
            {
                task.ContinueWith(done => callback(done));
            }
            task.Start();
            return task;
        }

        public static T End<T>(IAsyncResult result) => ((Task<T>)result).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Passes everything to the tcp listener, accepting in short waits, and wraps the channels that it accepts.
    /// </summary>
    internal class RoutingListener : IChannelListener<IDuplexSessionChannel>
    {
        private readonly IChannelListener<IDuplexSessionChannel> _inner;

        public RoutingListener(IChannelListener<IDuplexSessionChannel> inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Mono's tcp listener misses the wake-up for a client that connects just as it starts to
        /// wait, and then waits for the next client while that one waits for its answer. Waits of a
        /// second each pick up such a client from the listener's queue.
        /// </summary>
        private IDuplexSessionChannel Accept(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var channel = _inner.AcceptChannel(TimeSpan.FromSeconds(1));
                if (channel != null || _inner.State != CommunicationState.Opened || watch.Elapsed >= timeout)
                {
                    return channel == null ? null : new RoutingChannel(channel);
                }
            }
        }

        public IDuplexSessionChannel AcceptChannel() => Accept(TimeSpan.MaxValue);
        public IDuplexSessionChannel AcceptChannel(TimeSpan timeout) => Accept(timeout);
        public IAsyncResult BeginAcceptChannel(AsyncCallback callback, object state) => Apm.Begin(AcceptChannel, callback, state);
        public IAsyncResult BeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) => Apm.Begin(() => Accept(timeout), callback, state);
        public IDuplexSessionChannel EndAcceptChannel(IAsyncResult result) => Apm.End<IDuplexSessionChannel>(result);
        public Uri Uri => _inner.Uri;
        public T GetProperty<T>() where T : class => _inner.GetProperty<T>();
        public bool WaitForChannel(TimeSpan timeout) => _inner.WaitForChannel(timeout);
        public IAsyncResult BeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginWaitForChannel(timeout, callback, state);
        public bool EndWaitForChannel(IAsyncResult result) => _inner.EndWaitForChannel(result);
        public CommunicationState State => _inner.State;
        public void Abort() => _inner.Abort();
        public void Close() => _inner.Close();
        public void Close(TimeSpan timeout) => _inner.Close(timeout);
        public IAsyncResult BeginClose(AsyncCallback callback, object state) => _inner.BeginClose(callback, state);
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginClose(timeout, callback, state);
        public void EndClose(IAsyncResult result) => _inner.EndClose(result);
        public void Open() => _inner.Open();
        public void Open(TimeSpan timeout) => _inner.Open(timeout);
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) => _inner.BeginOpen(callback, state);
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginOpen(timeout, callback, state);
        public void EndOpen(IAsyncResult result) => _inner.EndOpen(result);
        public event EventHandler Closed { add { _inner.Closed += value; } remove { _inner.Closed -= value; } }
        public event EventHandler Closing { add { _inner.Closing += value; } remove { _inner.Closing -= value; } }
        public event EventHandler Faulted { add { _inner.Faulted += value; } remove { _inner.Faulted -= value; } }
        public event EventHandler Opened { add { _inner.Opened += value; } remove { _inner.Opened -= value; } }
        public event EventHandler Opening { add { _inner.Opening += value; } remove { _inner.Opening -= value; } }
    }

    /// <summary>
    /// A tcp session channel whose incoming messages go to two queues: replies to Receive, which
    /// the callback proxy calls, and the rest to TryReceive, which the receive loop calls. Whoever
    /// waits first reads the channel for both.
    /// </summary>
    internal class RoutingChannel : IDuplexSessionChannel
    {
        private readonly IDuplexSessionChannel _inner;
        private readonly object _sync = new object();
        private readonly Queue<Message> _replies = new Queue<Message>();
        private readonly Queue<Message> _others = new Queue<Message>();
        private bool _reading;

        public RoutingChannel(IDuplexSessionChannel inner)
        {
            _inner = inner;
        }

        private bool Next(Queue<Message> wanted, TimeSpan timeout, out Message message)
        {
            var watch = Stopwatch.StartNew();
            Func<TimeSpan> left = () => timeout == TimeSpan.MaxValue ? timeout : timeout - watch.Elapsed;
            lock (_sync)
            {
                while (wanted.Count == 0 && _reading)
                {
                    if (left() <= TimeSpan.Zero)
                    {
                        message = null;
                        return false;
                    }
                    Monitor.Wait(_sync, (int)Math.Min(left().TotalMilliseconds, int.MaxValue));
                }
                if (wanted.Count > 0)
                {
                    message = wanted.Dequeue();
                    return true;
                }
                _reading = true;
            }
            try
            {
                while (true)
                {
                    var remaining = left();
                    if (remaining < TimeSpan.Zero || !_inner.TryReceive(remaining, out message))
                    {
                        message = null;
                        return false;
                    }
                    // A closed session (null) ends the receive loop.
                    var queue = message != null && message.Headers.RelatesTo != null ? _replies : _others;
                    if (queue == wanted)
                    {
                        return true;
                    }
                    lock (_sync)
                    {
                        queue.Enqueue(message);
                        Monitor.PulseAll(_sync);
                    }
                    if (message == null)
                    {
                        return false;
                    }
                }
            }
            finally
            {
                lock (_sync)
                {
                    _reading = false;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        public bool TryReceive(TimeSpan timeout, out Message message) => Next(_others, timeout, out message);

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
            => Apm.Begin(() => { Message message; var received = TryReceive(timeout, out message); return Tuple.Create(received, message); }, callback, state);

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            var outcome = Apm.End<Tuple<bool, Message>>(result);
            message = outcome.Item2;
            return outcome.Item1;
        }

        public Message Receive(TimeSpan timeout)
        {
            Message message;
            if (!Next(_replies, timeout, out message))
            {
                throw new TimeoutException("No reply within " + timeout);
            }
            return message;
        }

        public Message Receive() => Receive(TimeSpan.MaxValue);
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) => Apm.Begin(Receive, callback, state);
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => Apm.Begin(() => Receive(timeout), callback, state);
        public Message EndReceive(IAsyncResult result) => Apm.End<Message>(result);
        public bool WaitForMessage(TimeSpan timeout) => _inner.WaitForMessage(timeout);
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginWaitForMessage(timeout, callback, state);
        public bool EndWaitForMessage(IAsyncResult result) => _inner.EndWaitForMessage(result);
        public EndpointAddress LocalAddress => _inner.LocalAddress;
        public EndpointAddress RemoteAddress => _inner.RemoteAddress;
        public Uri Via => _inner.Via;
        public IDuplexSession Session => _inner.Session;
        public void Send(Message message) => _inner.Send(message);
        public void Send(Message message, TimeSpan timeout) => _inner.Send(message, timeout);
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => _inner.BeginSend(message, callback, state);
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginSend(message, timeout, callback, state);
        public void EndSend(IAsyncResult result) => _inner.EndSend(result);
        public T GetProperty<T>() where T : class => _inner.GetProperty<T>();
        public CommunicationState State => _inner.State;
        public void Abort() => _inner.Abort();
        public void Close() => _inner.Close();
        public void Close(TimeSpan timeout) => _inner.Close(timeout);
        public IAsyncResult BeginClose(AsyncCallback callback, object state) => _inner.BeginClose(callback, state);
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginClose(timeout, callback, state);
        public void EndClose(IAsyncResult result) => _inner.EndClose(result);
        public void Open() => _inner.Open();
        public void Open(TimeSpan timeout) => _inner.Open(timeout);
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) => _inner.BeginOpen(callback, state);
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginOpen(timeout, callback, state);
        public void EndOpen(IAsyncResult result) => _inner.EndOpen(result);
        public event EventHandler Closed { add { _inner.Closed += value; } remove { _inner.Closed -= value; } }
        public event EventHandler Closing { add { _inner.Closing += value; } remove { _inner.Closing -= value; } }
        public event EventHandler Faulted { add { _inner.Faulted += value; } remove { _inner.Faulted -= value; } }
        public event EventHandler Opened { add { _inner.Opened += value; } remove { _inner.Opened -= value; } }
        public event EventHandler Opening { add { _inner.Opening += value; } remove { _inner.Opening -= value; } }
    }
}
