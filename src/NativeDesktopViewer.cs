using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Hosts the desktop sharing viewer ActiveX control, routes its channel events to the clipboard and
/// input channels, and re-raises connection and size changes. A stopped instance cannot be prepared
/// again.
/// </summary>
public sealed class NativeDesktopViewer : AxHost
{
    internal const string ViewerGuid = "32be5ed2-5c86-480f-a914-0ff8885a1b3f";
    private ClipboardChannel clipboard;
    private NativeInputChannel inputChannel;
    private NativeTransport transport;
    private NativeWebSocket network;
    private bool connected;
    private bool closed;
    internal string LastDisconnect = "";
    internal ClipboardChannel ClipboardState { get { return clipboard; } }
    internal string Diagnostic
    {
        get
        {
            // Produces "key=value" pairs separated by ';'. Reports "none" for the clipboard and
            // zeros for the counters before Prepare has created them.
            return "connected=" + connected + ";disconnect=" + LastDisconnect +
                ";clip=" + (clipboard == null ? "none" : clipboard.State + ";sent=" + clipboard.SentTransfers + ";received=" + clipboard.ReceivedTransfers + ";snapshot=" + clipboard.SnapshotState) +
                ";read=" + (transport == null ? 0 : transport.BytesRead) + ";write=" + (transport == null ? 0 : transport.BytesWritten) + ";failure=" + (transport == null ? "" : transport.Failure);
        }
    }
    internal bool EnableClipboard = true;
    internal bool InputReady { get { return inputChannel != null && inputChannel.Ready; } }
    /// <summary>
    /// Valid only after Prepare. Throws while the input channel is not ready.
    /// </summary>
    internal void SendInputPacket(string value) { inputChannel.Send(value); }
    internal bool IsConnected { get { return connected; } }
    public event Action Connected;
    public event Action<int, int> DesktopSizeChanged;
    public event Action Disconnected;

    private Interop.RDPCOMAPILib.IRDPSRAPIViewer Viewer
    {
        get
        {
            return (Interop.RDPCOMAPILib.IRDPSRAPIViewer)GetOcx();
        }
    }

    public NativeDesktopViewer() : base(ViewerGuid) { }

    public void Prepare()
    {
        // A viewer that has been stopped or has failed cannot be prepared a second time, even
        // when Stop ran before network was set.
        if (closed || connected || network != null) throw new InvalidOperationException("Viewer already started");
        try
        {
            CreateControl();
            transport = new NativeTransport();
            network = new NativeWebSocket(transport);
            inputChannel = new NativeInputChannel(Viewer.VirtualChannelManager, false, System.Drawing.Rectangle.Empty);
            // Subscribers can see Connected twice: once from OnConnected and again when the input
            // handshake completes after connecting.
            inputChannel.BecameReady += delegate
            {
                if (connected && Connected != null) Connected();
            };
            Viewer.OnConnected += delegate
            {
                connected = true;
                // Attendee 0 skips granting channel access and only queues the handshake packet.
                if (clipboard != null) clipboard.Allow(0);
                if (inputChannel != null) inputChannel.Allow(0);
                ApplySizing();
                Viewer.RequestControl(Interop.RDPCOMAPILib.CTRL_LEVEL.CTRL_LEVEL_INTERACTIVE);
                if (Connected != null) Connected();
            };
            Viewer.OnDisconnected += delegate(int reason, int detail)
            {
                LastDisconnect = reason + ":" + detail;
                connected = false;
                if (Disconnected != null) Disconnected();
            };
            Viewer.OnConnectionFailed += delegate
            {
                LastDisconnect = "connection_failed";
                connected = false;
                if (Disconnected != null) Disconnected();
            };
            Viewer.OnDesktopSizeChanged += delegate(int w, int h, int depth)
            {
                if (w > 0 && h > 0 && DesktopSizeChanged != null) DesktopSizeChanged(w, h);
                ApplySizing();
            };
            // The network stream and all event handlers are in place before Connect can run.
            Viewer.Properties["SetNetworkStream"] = transport;
            // EnableClipboard is read only here, so it must be set before Prepare.
            if (EnableClipboard) clipboard = new ClipboardChannel(Viewer.VirtualChannelManager);
            Viewer.OnChannelBound += delegate(object channel, int attendee)
            {
                if (clipboard != null) clipboard.Bound(channel, attendee);
                inputChannel.Bound(channel, attendee);
            };
            Viewer.OnChannelReceivedData += delegate(object channel, int attendee, string data)
            {
                if (clipboard != null) clipboard.Receive(channel, attendee, data);
                inputChannel.Receive(channel, attendee, data);
            };
            Viewer.OnChannelDataSent += delegate(object channel, int attendee, int bytes)
            {
                if (clipboard != null) clipboard.Sent(channel, attendee, bytes);
                inputChannel.Sent(channel, attendee, bytes);
            };
            Viewer.SmartSizing = true;
        }
        catch
        {
            Stop();
            throw;
        }
    }

    public async Task Connect(Uri stream, string grant, string invitation, string password)
    {
        // Requires a successful Prepare and no Stop since.
        if (closed || network == null) throw new InvalidOperationException("Prepare before requesting a stream grant");
        try
        {
            // The relayed stream must be open before the viewer starts reading from the transport.
            await network.Connect(stream, grant);
            Viewer.Connect(invitation, "MilenexDrive Master", password);
        }
        catch
        {
            Stop();
            throw;
        }
    }
    private bool desiredFit = true;
    public void Fit(bool value) { desiredFit = value; ApplySizing(); }
    private void ApplySizing()
    {
        if (closed || !connected || !IsHandleCreated) return;
        // Switching off and back on makes the control see a change even when the desired value is
        // unchanged, so it rescales.
        Viewer.SmartSizing = false;
        Viewer.SmartSizing = desiredFit;
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Deferred until after layout. Stop may run before the callback, so closed is checked
        // again inside it.
        if (connected && !closed && IsHandleCreated) BeginInvoke(new Action(delegate
        {
            if (!closed) ApplySizing();
        }));
    }
    /// <summary>
    /// Idempotent. Channels are disposed first so their queued input and held keys are handled
    /// while the session is still up. Disconnect errors are ignored so the stream and transport
    /// still close.
    /// </summary>
    public void Stop()
    {
        if (closed) return;
        closed = true;
        if (inputChannel != null) inputChannel.Dispose();
        if (clipboard != null) clipboard.Dispose();
        try { Viewer.Disconnect(); } catch { }
        if (network != null) network.Dispose();
        if (transport != null) transport.Close();
        connected = false;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) Stop();
        base.Dispose(disposing);
    }
}
