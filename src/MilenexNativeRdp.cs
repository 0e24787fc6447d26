/*
 * Connects a Windows Desktop Sharing custom transport stream either to a WebSocket or to a paired
 * in-process transport. Inbound packets enter a bounded queue through AcceptData. A reader thread
 * waits until Open has run and the sharing API has posted a read buffer, copies what fits, and
 * reports each completion through the captured context. Writes are copied out of native storage
 * and queued either to the writer thread, which calls Outbound, or straight into the partner's
 * incoming queue. NativeWebSocket installs its sender as Outbound and feeds reassembled binary
 * messages into AcceptData, while NativeAssembly supplies the interop assembly from an embedded
 * resource.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Interop.RDPCOMAPILib;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class NativeTransport : IRDPSRAPITransportStream, IDisposable
{
    /// <summary>
    /// Writer and Original are set only by WriteBuffer, so CompleteWrite can report
    /// OnWriteCompleted to the transport that wrote; packets from AcceptData leave Writer null and
    /// complete nothing.
    /// </summary>
    private sealed class Packet
    {
        public byte[] Bytes;
        public NativeTransport Writer;
        public RDPTransportStreamBuffer Original;
    }

    /// <summary>
    /// The single read buffer posted by the sharing API and not yet filled; guarded by gate, and
    /// null while no read is outstanding.
    /// </summary>
    private RDPTransportStreamBuffer pending;
    private NativeContext context;
    private IRDPSRAPITransportStreamEvents events;
    private bool opened, closed;
    public NativeTransport Partner;
    public Action<byte[]> Outbound;
    /// <summary>
    /// Adds to either queue wait up to 10 seconds before throwing, so a slow consumer pushes back
    /// on the sender instead of growing memory.
    /// </summary>
    private readonly BlockingCollection<Packet> incoming = new BlockingCollection<Packet>(32), outgoing = new BlockingCollection<Packet>(8);
    /// <summary>
    /// gate guards state, pending and context and is the Monitor the reader waits on; writeGate
    /// only serializes WriteBuffer calls.
    /// </summary>
    private readonly object gate = new object(), writeGate = new object();
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    public long BytesRead, BytesWritten;
    public string Failure;

    /// <summary>
    /// The reader blocks first on its queue, then on gate until Open and ReadBuffer have run; the
    /// writer blocks on the outgoing queue.
    /// </summary>
    public NativeTransport()
    {
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "Native RDP transport" };
        reader.SetApartmentState(ApartmentState.MTA);
        reader.Start();
        var writer = new Thread(WriteLoop) { IsBackground = true, Name = "Native RDP outbound" };
        writer.SetApartmentState(ApartmentState.MTA);
        writer.Start();
    }
    public void AcceptData(byte[] bytes)
    {
        // 1048576 is 1 MiB, the same cap the WebSocket receiver enforces per message.
        if (bytes == null || bytes.Length > 1048576) throw new ArgumentException("Invalid network packet");
        if (!incoming.TryAdd(new Packet { Bytes = bytes }, 10000, cancel.Token)) throw new TimeoutException("RDP receive backpressure timeout");
    }
    public RDPTransportStreamBuffer AllocBuffer(int maxPayload) { return new NativeBuffer(maxPayload); }
    public void FreeBuffer(RDPTransportStreamBuffer buffer)
    {
        lock (gate)
        {
            // Clearing pending stops the reader from copying into storage that is about to be
            // disposed.
            if (ReferenceEquals(pending, buffer)) pending = null;
            ((NativeBuffer)buffer).Dispose();
        }
    }
    public void Open(RDPTransportStreamEvents callbacks)
    {
        lock (gate)
        {
            if (closed || opened) throw new InvalidOperationException("Transport already opened/closed");
            context = new NativeContext();
            events = callbacks;
            opened = true;
            // Wakes a reader that may already hold a packet and be waiting for the transport to
            // open.
            Monitor.PulseAll(gate);
        }
    }
    public void WriteBuffer(RDPTransportStreamBuffer buffer)
    {
        lock (writeGate)
        {
            if ((Partner == null && Outbound == null) || closed) throw new InvalidOperationException("Transport closed");
            int length = buffer.PayloadSize, offset = buffer.PayloadOffset;
            // For example, storage 100 with offset 10 permits at most 90 bytes; payloads above 16
            // MiB are refused.
            if (length < 0 || length > buffer.StorageSize - offset || offset < 0 || length > 16 * 1024 * 1024) throw new ArgumentException("Invalid native write bounds");
            var bytes = new byte[length]; Marshal.Copy(IntPtr.Add(buffer.Storage, offset), bytes, 0, length);
            var packet = new Packet { Bytes = bytes, Writer = this, Original = buffer };
            // Outbound wins over Partner when both are set.
            var target = Outbound != null ? outgoing : Partner.incoming;
            if (!target.TryAdd(packet, 10000, cancel.Token)) throw new TimeoutException("RDP transport backpressure timeout");
            Interlocked.Add(ref BytesWritten, length);
        }
    }
    public void ReadBuffer(RDPTransportStreamBuffer buffer)
    {
        lock (gate)
        {
            if (closed) throw new InvalidOperationException("Transport closed");
            if (pending != null) throw new InvalidOperationException("Concurrent native read");
            // PayloadSize is the most the reader will copy into this buffer, so it must be at
            // least 1 and fit the storage.
            if (buffer.PayloadSize < 1 || buffer.PayloadSize > buffer.StorageSize || buffer.PayloadOffset != 0) throw new ArgumentException("Invalid native read bounds");
            pending = buffer;
            Monitor.PulseAll(gate);
        }
    }
    /// <summary>
    /// Reads the writer's context under the writer's gate, then invokes outside it and rechecks
    /// closed inside the callback, since the writer may close in between.
    /// </summary>
    private void CompleteWrite(Packet packet)
    {
        var writer = packet.Writer;
        if (writer == null) return;
        NativeContext completeContext;
        lock (writer.gate)
        {
            if (writer.closed) return;
            completeContext = writer.context;
        }
        completeContext.Invoke(delegate { lock (writer.gate) if (!writer.closed) writer.events.OnWriteCompleted(packet.Original); });
    }
    private void WriteLoop()
    {
        // Outbound runs synchronously, so completion is reported only after the send returns; a
        // throwing send records Failure and closes.
        try { foreach (var packet in outgoing.GetConsumingEnumerable(cancel.Token)) { Outbound(packet.Bytes); CompleteWrite(packet); } }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Failure = exception.ToString(); Close(); }
    }
    private void ReadLoop()
    {
        try
        {
            foreach (var packet in incoming.GetConsumingEnumerable(cancel.Token))
            {
                // One packet may span several reads: 10000 bytes against 4096-byte buffers
                // completes as 4096, 4096 and 1808, each waiting for a new ReadBuffer.
                for (int position = 0; position < packet.Bytes.Length; )
                {
                    RDPTransportStreamBuffer buffer; int count; NativeContext completeContext;
                    lock (gate)
                    {
                        while (!closed && (!opened || pending == null)) Monitor.Wait(gate);
                        // Returning ends the reader for good; packets still queued are dropped.
                        if (closed) return;
                        buffer = pending; pending = null;
                        count = Math.Min(buffer.PayloadSize, packet.Bytes.Length - position);
                        // PayloadSize is overwritten with the copied count so the API sees how
                        // many bytes arrived.
                        Marshal.Copy(packet.Bytes, position, buffer.Storage, count); buffer.PayloadSize = count; buffer.PayloadOffset = 0;
                        completeContext = context;
                    }
                    position += count; Interlocked.Add(ref BytesRead, count);
                    completeContext.Invoke(delegate { lock (gate) if (!closed) events.OnReadCompleted(buffer); });
                }
                // The partner's OnWriteCompleted fires only after its whole packet has been handed
                // over.
                CompleteWrite(packet);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Failure = exception.ToString(); Close(); }
    }
    /// <summary>
    /// The first call cancels the shared token, stopping both loops and any waiting TryAdd, and
    /// wakes the reader. Telling the partner makes it raise OnStreamClosed and close; its call back
    /// here returns at once because closed is already set.
    /// </summary>
    public void Close()
    {
        lock (gate)
        {
            if (closed) return;
            closed = true;
            pending = null;
            cancel.Cancel();
            Monitor.PulseAll(gate);
        }
        if (Partner != null) Partner.PeerClosed();
    }
    public void RemoteClosed() { PeerClosed(); }
    /// <summary>
    /// With no context (Open never ran) no event is raised; a throwing callback is recorded in
    /// Failure and the transport still closes.
    /// </summary>
    private void PeerClosed()
    {
        NativeContext current; lock (gate) { if (closed) return; current = context; }
        try { if (current != null) current.Invoke(delegate { lock (gate) if (!closed) events.OnStreamClosed(0); }); } catch (Exception exception) { Failure = exception.ToString(); }
        Close();
    }
    public void Dispose() { Close(); }
}

public sealed class NativeWebSocket : IDisposable
{
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly NativeTransport transport;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private Task receiver;

    /// <summary>
    /// Sets the process-wide protocol to TLS 1.2 and routes the transport's writer thread into
    /// Send.
    /// </summary>
    public NativeWebSocket(NativeTransport stream)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        transport = stream; transport.Outbound = Send;
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
    }
    public async Task Connect(Uri uri, string grant)
    {
        // Plain ws is accepted only for loopback addresses.
        bool local = uri.IsLoopback && uri.Scheme == "ws";
        if (uri.Scheme != "wss" && !local) throw new ArgumentException("TLS WebSocket required");
        if (string.IsNullOrWhiteSpace(grant) || grant.Length > 128) throw new ArgumentException("Missing stream grant");
        if (uri.IsLoopback) socket.Options.Proxy = null;
        socket.Options.SetRequestHeader("Authorization", "Bearer " + grant);
        using (var opening = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
        {
            // The handshake is cut off after 15 seconds or when Dispose cancels.
            opening.CancelAfter(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(uri, opening.Token).ConfigureAwait(false);
        }
        receiver = Task.Run(Receive);
    }
    /// <summary>
    /// Sends each chunk of up to 1 MiB as its own complete binary message, blocking the writer
    /// thread; 2.5 MiB goes out as 1, 1 and 0.5 MiB messages.
    /// </summary>
    private void Send(byte[] bytes) { for (int position = 0; position < bytes.Length; ) { int count = Math.Min(1 << 20, bytes.Length - position); socket.SendAsync(new ArraySegment<byte>(bytes, position, count), WebSocketMessageType.Binary, true, cancel.Token).GetAwaiter().GetResult(); position += count; } }
    /// <summary>
    /// Concatenates 64 KiB fragments until EndOfMessage. The finally reports the remote close on
    /// every exit path, including a close frame, cancellation or an error.
    /// </summary>
    private async Task Receive()
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                using (var memory = new MemoryStream())
                {
                    WebSocketReceiveResult response;
                    do
                    {
                        response = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                        if (response.MessageType == WebSocketMessageType.Close) return;
                        if (response.MessageType != WebSocketMessageType.Binary || memory.Length + response.Count > 1048576) throw new IOException("Invalid binary RDP packet");
                        memory.Write(buffer, 0, response.Count);
                    } while (!response.EndOfMessage);
                    // May block up to 10 seconds when the transport's queue is full, pausing
                    // further socket reads.
                    transport.AcceptData(memory.ToArray());
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { transport.Failure = exception.GetType().Name + ": " + exception.Message; }
        finally { transport.RemoteClosed(); }
    }
    /// <summary>
    /// Cancelling first stops pending sends and receives before the transport is closed and the
    /// socket aborted.
    /// </summary>
    public void Dispose() { cancel.Cancel(); transport.Close(); socket.Abort(); socket.Dispose(); }
}

internal static class NativeAssembly
{
    private static bool loaded;

    /// <summary>
    /// Must run before the runtime first resolves the interop assembly; the handler answers only
    /// that name and returns null for others.
    /// </summary>
    internal static void Load()
    {
        if (loaded) return;
        loaded = true;
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            if (new AssemblyName(e.Name).Name != "Interop.RDPCOMAPILib") return null;
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Milenex.RdpInterop"))
            {
                // A missing resource returns null, leaving the load to fail as usual.
                if (input == null) return null;
                using (var memory = new MemoryStream()) { input.CopyTo(memory); return Assembly.Load(memory.ToArray()); }
            }
        };
    }
}
