using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Interop.RDPCOMAPILib;
using Milenex.Assistance;
using Xunit;

// The remote-assistance components, through their own classes and fake desktop-sharing channels.
public class AssistanceTests {
  /// <summary>
  /// Setting Busy makes SendData throw a COMException with the message "pending" instead of
  /// recording the packet.
  /// </summary>
  sealed class FakeChannel : IRDPSRAPIVirtualChannel {
    public string Name { get; set; }
    public readonly List<string> Sent = new List<string>();
    public bool Busy;
    public void SendData(string data, int attendee, uint flags) { if (Busy) throw new COMException("pending", unchecked((int)0x8000000A)); Sent.Add(data); }
    public CHANNEL_ACCESS_ENUM Access;
    public void SetAccess(int attendee, CHANNEL_ACCESS_ENUM access) { Access = access; }
  }
  sealed class FakeManager : IRDPSRAPIVirtualChannelManager {
    public FakeChannel Channel;
    /// <summary>
    /// Only the most recently created channel is kept, and that is the one the tests read.
    /// </summary>
    public IRDPSRAPIVirtualChannel CreateVirtualChannel(string name, CHANNEL_PRIORITY priority, uint flags) { return Channel = new FakeChannel { Name = name }; }
  }
  /// <summary>
  /// Calls a private parameterless instance method by name. Exceptions arrive wrapped in
  /// TargetInvocationException.
  /// </summary>
  static void Run(object target, string method, int times = 1) { for (int i = 0; i < times; i++) target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null); }
  // Hands what one side sent to the other, as the desktop-sharing session does.
  static void Deliver(FakeChannel from, Action<object, int, string> receive, FakeChannel to) { var packets = from.Sent.ToList(); from.Sent.Clear(); foreach (string packet in packets) receive(to, 1, packet); }

  [Fact]
  public void ClipboardTextFilesAndRtfCrossBetweenTwoChannelsAndABadDigestIsRefused() {
    FakeManager pc = new FakeManager(), helper = new FakeManager();
    using (var sender = new ClipboardChannel(pc)) using (var receiver = new ClipboardChannel(helper)) {
      sender.Allow(1); receiver.Allow(1);
      Assert.Equal(CHANNEL_ACCESS_ENUM.CHANNEL_ACCESS_ENUM_SENDRECEIVE, pc.Channel.Access);
      // The handshake needs a tick on each side, with each output delivered to the other, before
      // either will send clipboard data.
      Run(sender, "Tick"); Deliver(pc.Channel, receiver.Receive, helper.Channel);
      Run(receiver, "Tick"); Deliver(helper.Channel, sender.Receive, pc.Channel);
      Clipboard.SetText("ciao dal PC");
      // 24 ticks are enough in this test to send the whole transfer.
      Run(sender, "Tick", 24);
      Assert.Equal("A|2", pc.Channel.Sent[0]);
      var packets = pc.Channel.Sent.SkipWhile(packet => packet == "A|2").ToList();
      Assert.StartsWith("B|", packets[0]); Assert.StartsWith("D|", packets[1]); Assert.StartsWith("E|", packets.Last());
      // The clipboard is cleared before delivery, so the text asserted next can only come from the
      // receiver.
      Clipboard.Clear();
      Deliver(pc.Channel, receiver.Receive, helper.Channel);
      Assert.Equal(1, receiver.ReceivedTransfers);
      Assert.Equal("ciao dal PC", Clipboard.GetText());
      // Field 4 of the header is the digest. Replacing it must make the receiver refuse the
      // transfer: the count stays 1 and State reports IOException.
      string[] header = packets[0].Split('|'); header[4] = new string('0', 64);
      foreach (string packet in new[] { string.Join("|", header) }.Concat(packets.Skip(1))) receiver.Receive(helper.Channel, 1, packet);
      Assert.Equal(1, receiver.ReceivedTransfers); Assert.Equal("IOException", receiver.State);
      // Between two extended peers a file arrives with its content, and formatted text as it was set.
      string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt"); File.WriteAllText(file, "contenuto del file");
      Clipboard.SetFileDropList(new StringCollection { file });
      Run(sender, "Tick", 24); Clipboard.Clear(); Deliver(pc.Channel, receiver.Receive, helper.Channel);
      Assert.Equal("contenuto del file", File.ReadAllText(Clipboard.GetFileDropList()[0]));
      const string rtf = @"{\rtf1 ciao {\b dal PC}}";
      Clipboard.SetDataObject(new DataObject(DataFormats.Rtf, rtf), true);
      Run(sender, "Tick", 24); Clipboard.Clear(); Deliver(pc.Channel, receiver.Receive, helper.Channel);
      Assert.Equal(rtf, Clipboard.GetData(DataFormats.Rtf)); Assert.Equal(3, receiver.ReceivedTransfers);
    }
  }

  [Fact]
  public void InputChannelsShakeHandsAndDropPacketsOutOfBounds() {
    FakeManager viewer = new FakeManager(), host = new FakeManager();
    // Only the host side gets a bounds rectangle of 100 x 100. The viewer side sends and has none.
    using (var sender = new NativeInputChannel(viewer, false, Rectangle.Empty)) using (var receiver = new NativeInputChannel(host, true, new Rectangle(0, 0, 100, 100))) {
      bool becameReady = false; receiver.BecameReady += () => becameReady = true;
      sender.Allow(1); receiver.Allow(1);
      Run(sender, "Flush"); Deliver(viewer.Channel, receiver.Receive, host.Channel);
      Run(receiver, "Flush"); Deliver(host.Channel, sender.Receive, viewer.Channel);
      Assert.True(sender.Ready); Assert.True(receiver.Ready); Assert.True(becameReady);
      // The host side may not send input.
      Assert.Throws<InvalidOperationException>(() => receiver.Send("k|65|0"));
      // Each packet has one field the host does not accept, or padding past 128 characters. All
      // are dropped and the channel stays ready.
      foreach (string packet in new[] { "k|7|0", "k|65|2", "m|100|5|0|0", "m|5|5|9|0", "m|5|5|0|12001", "k|65|0" + new string(' ', 128) })
        receiver.Receive(host.Channel, 1, packet);
      Assert.True(receiver.Ready);
      viewer.Channel.Busy = true;
      // While sends are refused, 256 packets still queue. The next one fails with the saturation
      // message.
      for (int i = 0; i < 256; i++) sender.Send("k|65|0");
      Assert.Equal("Canale input RDP saturo", Assert.Throws<InvalidOperationException>(() => sender.Send("k|65|1")).Message);
    }
  }

  sealed class FakeSessions : IConsoleSessionApi {
    public int CurrentSession { get; set; }
    public string CurrentAccount { get; set; }
    public uint ConsoleSession { get; set; }
    public Dictionary<int, int> States = new Dictionary<int, int>();
    public Dictionary<int, string> Accounts = new Dictionary<int, string>();
    public bool Accepts = true;
    /// <summary>
    /// An id with no entry throws KeyNotFoundException, so each case must define every state it
    /// reads.
    /// </summary>
    public int State(int id) { return States[id]; }
    public string Account(int id) { return Accounts.ContainsKey(id) ? Accounts[id] : ""; }
    /// <summary>
    /// On success, the source becomes the console session with state 0. LastError is always 5.
    /// </summary>
    public bool ConnectOwn(int source, int target) { if (!Accepts) return false; ConsoleSession = (uint)source; States[source] = 0; return true; }
    public int LastError { get { return 5; } }
  }
  /// <summary>
  /// The account differs from CurrentAccount only in letter case, so matching ignores case.
  /// </summary>
  static FakeSessions Disconnected() { var api = new FakeSessions { CurrentSession = 2, CurrentAccount = @"PC\mario", ConsoleSession = 1 }; api.States[2] = 4; api.States[1] = 1; api.Accounts[2] = @"pc\MARIO"; return api; }

  [Fact]
  public void ConsoleSessionRecoveryRefusesEveryUnsafeMoveAndMovesADisconnectedSession() {
    // When recovery is not requested it returns false without touching the session API.
    Assert.False(ConsoleSessionRecovery.Recover(false, null));
    var active = Disconnected(); active.States[2] = 0; Assert.False(ConsoleSessionRecovery.Recover(true, active));
    var services = Disconnected(); services.CurrentSession = 0; Assert.Throws<InvalidOperationException>(() => ConsoleSessionRecovery.Recover(true, services));
    var locked = Disconnected(); locked.States[2] = 1; Assert.Throws<InvalidOperationException>(() => ConsoleSessionRecovery.Recover(true, locked));
    var foreign = Disconnected(); foreign.Accounts[2] = @"PC\luigi"; Assert.Throws<InvalidOperationException>(() => ConsoleSessionRecovery.Recover(true, foreign));
    // uint.MaxValue stands for no console session.
    var noConsole = Disconnected(); noConsole.ConsoleSession = uint.MaxValue; Assert.Throws<InvalidOperationException>(() => ConsoleSessionRecovery.Recover(true, noConsole));
    var busy = Disconnected(); busy.Accounts[1] = @"PC\luigi"; Assert.Throws<InvalidOperationException>(() => ConsoleSessionRecovery.Recover(true, busy));
    // A refused move surfaces as Win32Exception carrying LastError (5).
    var refused = Disconnected(); refused.Accepts = false; Assert.Equal(5, Assert.Throws<Win32Exception>(() => ConsoleSessionRecovery.Recover(true, refused)).NativeErrorCode);
    var api = Disconnected(); Assert.True(ConsoleSessionRecovery.Recover(true, api)); Assert.Equal(2u, api.ConsoleSession);
  }

  [Fact]
  public void UnattendedAccessNeedsEveryConditionAndAnExplicitGrant() {
    var granted = new Dictionary<string, object> { { "unattended_authorized", true } };
    Assert.True(UnattendedAccess.Allowed(true, false, true, granted));
    Assert.False(UnattendedAccess.Allowed(false, false, true, granted));
    Assert.False(UnattendedAccess.Allowed(true, true, true, granted));
    Assert.False(UnattendedAccess.Allowed(true, false, false, granted));
    // The grant must be the boolean true: the string "true" and a missing key are both refused.
    Assert.False(UnattendedAccess.Allowed(true, false, true, new Dictionary<string, object> { { "unattended_authorized", "true" } }));
    Assert.False(UnattendedAccess.Allowed(true, false, true, new Dictionary<string, object>()));
  }

  [Fact]
  public async Task TheRelaySocketNeedsTlsAwayFromThisMachineAndAGrant() {
    using (var socket = new NativeWebSocket(new NativeTransport())) {
      Assert.Equal("TLS WebSocket required", (await Assert.ThrowsAsync<ArgumentException>(() => socket.Connect(new Uri("ws://relay.example/stream"), "grant"))).Message);
      Assert.Equal("TLS WebSocket required", (await Assert.ThrowsAsync<ArgumentException>(() => socket.Connect(new Uri("https://relay.example/stream"), "grant"))).Message);
      Assert.Equal("Missing stream grant", (await Assert.ThrowsAsync<ArgumentException>(() => socket.Connect(new Uri("wss://relay.example/stream"), " "))).Message);
      // A grant of 129 characters is refused even on a loopback ws address.
      Assert.Equal("Missing stream grant", (await Assert.ThrowsAsync<ArgumentException>(() => socket.Connect(new Uri("ws://127.0.0.1:9/stream"), new string('g', 129)))).Message);
    }
  }
}
