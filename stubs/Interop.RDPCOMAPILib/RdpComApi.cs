// Stand-in for Interop.RDPCOMAPILib, the interop assembly of the Windows Desktop Sharing COM API (a
// Windows host component that no package serves). It holds only the interfaces, enums, events and
// members that the assistance components call; the viewer control and the sharing session behind
// them are Windows itself, which this stand-in does not rebuild.
using System;

namespace Interop.RDPCOMAPILib
{
    public enum CHANNEL_PRIORITY { CHANNEL_PRIORITY_LO, CHANNEL_PRIORITY_MED, CHANNEL_PRIORITY_HI }
    public enum CHANNEL_ACCESS_ENUM { CHANNEL_ACCESS_ENUM_NONE, CHANNEL_ACCESS_ENUM_SENDRECEIVE }
    /// <summary>
    /// Numbered from 0 here. In the Windows Desktop Sharing API, CTRL_LEVEL_NONE is 1, VIEW is 2
    /// and INTERACTIVE is 3, so an integer cast gives different levels.
    /// </summary>
    public enum CTRL_LEVEL { CTRL_LEVEL_NONE, CTRL_LEVEL_VIEW, CTRL_LEVEL_INTERACTIVE }

    public interface IRDPSRAPIVirtualChannel
    {
        string Name { get; }
        void SendData(string data, int attendee, uint flags);
        void SetAccess(int attendee, CHANNEL_ACCESS_ENUM access);
    }

    public interface IRDPSRAPIVirtualChannelManager
    {
        IRDPSRAPIVirtualChannel CreateVirtualChannel(string name, CHANNEL_PRIORITY priority, uint flags);
    }

    public interface IRDPSRAPITransportStreamBuffer
    {
        IntPtr Storage { get; }
        int StorageSize { get; }
        int PayloadSize { get; set; }
        int PayloadOffset { get; set; }
        int Flags { get; set; }
        object Context { get; set; }
    }
    public interface RDPTransportStreamBuffer : IRDPSRAPITransportStreamBuffer { }

    public interface IRDPSRAPITransportStreamEvents
    {
        void OnWriteCompleted(RDPTransportStreamBuffer buffer);
        void OnReadCompleted(RDPTransportStreamBuffer buffer);
        void OnStreamClosed(int reason);
    }
    public interface RDPTransportStreamEvents : IRDPSRAPITransportStreamEvents { }

    public interface IRDPSRAPITransportStream
    {
        RDPTransportStreamBuffer AllocBuffer(int maxPayload);
        void FreeBuffer(RDPTransportStreamBuffer buffer);
        void WriteBuffer(RDPTransportStreamBuffer buffer);
        void ReadBuffer(RDPTransportStreamBuffer buffer);
        void Open(RDPTransportStreamEvents callbacks);
        void Close();
    }

    public interface IRDPSRAPISessionProperties
    {
        object this[string name] { get; set; }
    }

    public delegate void OnConnectedEventHandler();
    public delegate void OnDisconnectedEventHandler(int reason, int detail);
    public delegate void OnConnectionFailedEventHandler();
    public delegate void OnDesktopSizeChangedEventHandler(int width, int height, int depth);
    public delegate void OnChannelBoundEventHandler(object channel, int attendee);
    public delegate void OnChannelReceivedDataEventHandler(object channel, int attendee, string data);
    public delegate void OnChannelDataSentEventHandler(object channel, int attendee, int bytes);

    public interface IRDPSRAPIViewer
    {
        IRDPSRAPIVirtualChannelManager VirtualChannelManager { get; }
        IRDPSRAPISessionProperties Properties { get; }
        bool SmartSizing { get; set; }
        void Connect(string invitation, string name, string password);
        void Disconnect();
        void RequestControl(CTRL_LEVEL level);
        event OnConnectedEventHandler OnConnected;
        event OnDisconnectedEventHandler OnDisconnected;
        event OnConnectionFailedEventHandler OnConnectionFailed;
        event OnDesktopSizeChangedEventHandler OnDesktopSizeChanged;
        event OnChannelBoundEventHandler OnChannelBound;
        event OnChannelReceivedDataEventHandler OnChannelReceivedData;
        event OnChannelDataSentEventHandler OnChannelDataSent;
    }
}
