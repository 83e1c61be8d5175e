/*
 * Finds Dante devices on the local network over mDNS and raises DeviceFound with each device's
 * address and name. Start opens a UDP socket on port 5353 for each IPv4 address of every interface
 * that is up, joins the multicast group when MdnsEndpoint is a multicast address, and begins an
 * asynchronous receive on each socket. SendQuery then sends a PTR query for each entry in
 * Questions to MdnsEndpoint through those sockets, so it sends nothing before Start. Each reply
 * goes to ReceiveCallback, which walks the DNS message with a Pointer cursor, picks out the Dante
 * service answer and its matching address record, and listens again until the token is cancelled.
 */
using Evvofen.ObvoRa.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Evvofen.Dante.Service.Discovery;

/// <summary>
/// Carries a found device's address, as a string, and its Dante name to DeviceFound subscribers.
/// </summary>
public class DanteDeviceFoundEventArgs : EventArgs
{
    public DanteDeviceFoundEventArgs(string ip, string name)
    {
        IPAddress = ip;
        DanteName = name;
    }
    public string IPAddress { get; }
    public string DanteName { get; }
}

public class DanteDiscoveryServer
{
    /// <summary>
    /// Static, so receive callbacks are handled one at a time across every instance and every
    /// socket.
    /// </summary>
    private static readonly object Locker = new object();
    private const string DanteServiceName = "_netaudio-arc._udp.local";

    /// <summary>Where mDNS queries go: the mDNS group, or a local responder in runs and tests</summary>
    public static IPEndPoint MdnsEndpoint { get; set; } = new(IPAddress.Parse("224.0.0.251"), 5353);

    public DanteDiscoveryServer()
    {
        // Service labels queried by SendQuery; each is sent as "<label>._udp.local".
        Questions = new List<string>
        {
            "_netaudio-arc",
            "_dante-safe"
        };
    }

    private CancellationToken _canceller;
    private readonly List<UdpClient> _sockets = new List<UdpClient>();
    private IList<string> Questions { get; }

    public event EventHandler<DanteDeviceFoundEventArgs> DeviceFound;

    /// <summary>
    /// Calling again with the same uncancelled token does nothing, and a different uncancelled
    /// token throws while another is stored. An already-cancelled token skips both checks.
    /// </summary>
    public void Start(CancellationToken canceller)
    {
        if (!canceller.IsCancellationRequested)
        {
            if (_canceller == canceller) return;
            if (_canceller != default && !_canceller.Equals(canceller))
            {
                throw new InvalidOperationException("Discovery Server is already started");
            }
        }
        _canceller = canceller;
        // On cancellation every socket is closed and the list is emptied. A token that is already
        // cancelled runs this callback at once.
        _canceller.Register(() =>
        {
            _sockets.ForEach(a => a.Close());
            _sockets.Clear();
        });
        var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up).Select(n => n.GetIPProperties());
        foreach (var @interface in interfaces)
        {
            // Only IPv4 addresses are used, and on Windows addresses whose prefix origin is
            // WellKnown are left out.
            foreach (var unicastIPAddressInformation in @interface.UnicastAddresses
                         .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                     && (!OperatingSystem.IsWindows() || a.PrefixOrigin != PrefixOrigin.WellKnown)))
            {
                UdpClient s = null;
                try
                {
                    s = new UdpClient
                    {
                        ExclusiveAddressUse = false,
                        Ttl = 128,
                        MulticastLoopback = true
                    };

                    // ReuseAddress lets these sockets share port 5353 with other mDNS listeners on
                    // the same host.
                    s.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress,
                        true);

                    s.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ExclusiveAddressUse,
                        false);

                    s.Client.Bind(new IPEndPoint(unicastIPAddressInformation.Address, 5353));
                    // The group is joined only when the first octet is 224–239, so a unicast
                    // responder set in MdnsEndpoint gets plain sends with no join.
                    if (MdnsEndpoint.Address.GetAddressBytes()[0] is >= 224 and <= 239) s.JoinMulticastGroup(MdnsEndpoint.Address, unicastIPAddressInformation.Address);
                    s.BeginReceive(ReceiveCallback, s);
                    _sockets.Add(s);
                }
                catch (Exception e)
                {
                    // A failure on one address closes only that socket and is logged; the loop
                    // goes on with the remaining addresses.
                    s?.Close();
                    Logger.Error(e);
                }
            }
        }
    }

    /// <summary>
    /// Builds a 12-byte DNS header followed by one question per entry in Questions. The two-byte
    /// counts and type/class values are reversed so they go out most significant byte first on
    /// little-endian hosts; the zero fields read the same in either order.
    /// </summary>
    internal void SendQuery()
    {
        var data = new List<byte>();
        data.AddRange(BitConverter.GetBytes((ushort)0)); // Transaction ID - always zero
        data.AddRange(BitConverter.GetBytes((ushort)0)); // Flags - always zero (standard query)
        data.AddRange(BitConverter.GetBytes((ushort)Questions.Count).Reverse());
        data.AddRange(BitConverter.GetBytes((ushort)0)); // Answers - always zero

        data.AddRange(BitConverter.GetBytes((ushort)0)); // AuthorityRRs - zero for standard query
        data.AddRange(BitConverter.GetBytes((ushort)0)); // AdditionalRRs - zero for standard query

        foreach (var question in Questions)
        {
            var domain = new List<string>();
            domain.Add(question);
            domain.Add("_udp");
            domain.Add("local");
            domain.Add(string.Empty);  // Zero-length domain names indicate the end
            foreach (var label in domain)
            {
                // Each label is written as a length byte and its bytes, e.g. "_udp" becomes 4 '_'
                // 'u' 'd' 'p', and the final empty label writes the single 0 that ends the name.
                var bytes = Encoding.UTF8.GetBytes(label);
                data.Add((byte)bytes.Length);
                data.AddRange(bytes);
            }
            data.AddRange(BitConverter.GetBytes((ushort)12).Reverse()); // PTR (12)
            data.AddRange(BitConverter.GetBytes((ushort)1).Reverse()); // IN (1)
        }
        // The same query goes out on every open socket; an empty list sends nothing.
        _sockets.ForEach(a => a.Send(data.ToArray(), data.Count, MdnsEndpoint));
    }

    /// <summary>
    /// Reads one resource record: name, type, class, TTL and data length. A PTR (12) record's data
    /// is read as a domain name, which advances the cursor by the bytes it actually reads, not by
    /// dataLength; an A (1) record's data becomes an IPAddress and any other type is kept as raw
    /// bytes.
    /// </summary>
    private static MdnsAnswer Parse_mDNSAnswer(Pointer p)
    {
        var answer = new MdnsAnswer
        {
            Name = p.ReadDomain(),
            Type = (ushort)p.ReadShort(),
            Class = (ushort)p.ReadShort(),
            TimeToLive = (uint)p.ReadInt()
        };
        var dataLength = p.ReadShort();
        switch (answer.Type)
        {
            case 12:
                answer.DomainName = p.ReadDomain();
                break;
            case 1:
                answer.HostAddress = new IPAddress(p.ReadBytes(dataLength));
                break;
            default:
                answer.RData = p.ReadBytes(dataLength);
                break;
        }

        return answer;
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        // Once the token is cancelled the completed receive is dropped and no new receive is
        // started.
        if (ar.IsCompleted && _canceller.IsCancellationRequested) return;

        lock (Locker)
        {
            var socket = ar.AsyncState as UdpClient;
            if (socket == null) return;
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Any, 0);
                var buffer = socket.EndReceive(ar, ref endpoint);
                // The cursor starts at offset 2, the flags byte, skipping the transaction ID.
                var p = new Pointer(buffer, 2);

                // Bit 0x80 of the flags byte is the DNS response flag, so queries, including this
                // host's own looped-back ones, are skipped.
                if (endpoint == null || (p.ReadByte() & 0x80) == 0)
                {
                    // Ignore anything that's not an answer
                    return;
                }

                var deviceIp = endpoint.Address.ToString();
                // Offset 4 is where the four section counts begin.
                p.SetPosition(4);
                var questions = p.ReadShort();
                var answers = p.ReadShort();
                var authorityRRs = p.ReadShort();
                var additionalRRs = p.ReadShort();

                // Read through the questions
                while (questions > 0)
                {
                    p.ReadDomain();
                    p.ReadShort(); // Type
                    p.ReadShort(); // Class
                    questions--;
                }

                MdnsAnswer deviceAnswer = null;
                while (answers > 0)
                {
                    var answer = Parse_mDNSAnswer(p);
                    answers--;

                    // Only answers named exactly "_netaudio-arc._udp.local" count, and if several
                    // appear the last one wins. Its PTR target is cut to the instance name, e.g.
                    // "StageBox._netaudio-arc._udp.local" becomes "StageBox".
                    if (answer.Name == DanteServiceName)
                    {
                        deviceAnswer = answer;
                        deviceAnswer.DomainName =
                            deviceAnswer.DomainName?
                                .Replace("._netaudio-arc._udp.local", "", StringComparison.OrdinalIgnoreCase);
                    }
                }
                while (authorityRRs > 0)
                {
                    var answer = Parse_mDNSAnswer(p);
                    authorityRRs--;
                    // Any PTR record in the authority section is reported straight away with the
                    // sender's address and its full target name.
                    if (answer.DomainName != null)
                        DeviceFound?.Invoke(this, new DanteDeviceFoundEventArgs(deviceIp, answer.DomainName));
                }

                // Returning here still runs the finally block, so the socket keeps listening.
                if (deviceAnswer == null) return;
                while (additionalRRs > 0)
                {
                    var answer = Parse_mDNSAnswer(p);
                    additionalRRs--;

                    // An A record whose name minus ".local" equals the instance name supplies the
                    // address, e.g. "StageBox.local" matches "StageBox". The removal ignores case
                    // but the comparison does not.
                    if (answer.Type == 1
                        && deviceAnswer.DomainName == answer.Name
                            ?.Replace(".local", "", StringComparison.OrdinalIgnoreCase))
                    {
                        // Use ip for HostName
                        deviceAnswer.HostAddress = answer.HostAddress;
                    }
                }

                // Falls back to the sender's address when no matching A record was found.
                deviceIp = deviceAnswer.HostAddress?.ToString() ?? deviceIp;

                if (deviceAnswer.DomainName != null)
                    DeviceFound?.Invoke(this, new DanteDeviceFoundEventArgs(deviceIp, deviceAnswer.DomainName));
            }
            catch (Exception e)
            {
                // Short or malformed packets surface here as reading past the buffer end, or as a
                // FormatException from ReadDomain, and are only logged.
                Logger.Exception(e);
            }
            finally
            {
                // Listen for the next broadcast
                try
                {
                    // A closed socket throws ObjectDisposedException here once cancellation has
                    // closed it, which ends that socket's receive loop.
                    if (!_canceller.IsCancellationRequested) socket.BeginReceive(ReceiveCallback, socket);
                }
                catch (ObjectDisposedException)
                {
                    // ignored
                }
            }
        }
    }

    /// <summary>
    /// Which of DomainName, HostAddress or RData is set depends on Type, as chosen in
    /// Parse_mDNSAnswer.
    /// </summary>
    private sealed class MdnsAnswer
    {
        internal string Name { get; set; }
        internal ushort Type { get; set; }
        internal ushort Class { get; set; }
        internal uint TimeToLive { get; set; }
        internal string DomainName { get; set; }
        internal IPAddress HostAddress { get; set; }
        internal byte[] RData { get; set; }
    }
}

/// <summary>
/// Cursor over a received DNS message that reads big-endian values and names from a current
/// position which each read moves forward.
/// </summary>
internal class Pointer
{
    readonly byte[] _message;
    int _position;

    internal Pointer(byte[] message, int position)
    {
        _message = message;
        _position = position;
    }

    internal byte[] ReadRest()
    {
        byte[] result = _message.Skip(_position).ToArray();
        _position = _message.Length;
        return result;
    }

    internal byte[] ReadBytes(int numBytes)
    {
        // Near the end of the message this returns fewer bytes than asked, but the position still
        // moves by numBytes.
        byte[] result = _message.Skip(_position).Take(numBytes).ToArray();
        _position += numBytes;
        return result;
    }

    internal Pointer Copy() => new Pointer(_message, _position);

    internal void SetPosition(int position) => _position = position;
    internal byte Peek() => _message[_position];
    internal byte ReadByte() => _message[_position++];
    /// <summary>
    /// C# evaluates operands left to right, so the first byte is the high one: 0x01 0x02 gives 258.
    /// </summary>
    internal short ReadShort() => (short)((ReadByte() << 8) | ReadByte());
    /// <summary>
    /// Each half is cast to ushort so a half with its high bit set does not sign-extend into the
    /// upper 16 bits.
    /// </summary>
    internal int ReadInt() => ((ushort)ReadShort() << 16) | (ushort)ReadShort();
    internal char ReadChar() => (char)ReadByte();
    /// <summary>
    /// Reads length-prefixed labels joined with dots until a zero byte, e.g. 3 'f' 'o' 'o' 5 'l'
    /// 'o' 'c' 'a' 'l' 0 gives "foo.local".
    /// </summary>
    internal string ReadDomain()
    {
        var start = _position;
        var sb = new StringBuilder();

        int length;
        while ((length = ReadByte()) != 0)
        {
            // Both top bits set mark a compression pointer; its low 14 bits are an offset in the
            // message where the rest of the name is read, and the name ends there.
            if ((length & 192) == 192)
            {
                // Compression (0xc0 is the mask)
                var target = ((length & 63) << 8) | ReadByte();
                // Requiring the target to lie before this name's start means each jump goes
                // strictly backward, so a chain of pointers cannot loop forever.
                if (target >= start)
                {
                    // Compression pointers may only refer to a name earlier in the message
                    throw new FormatException("Invalid domain name compression pointer");
                }
                // A copy follows the pointer so this cursor stays just past the two pointer bytes.
                var p = Copy();
                p.SetPosition(target);
                sb.Append(p.ReadDomain());
                return sb.ToString();
            }

            while (length > 0)
            {
                sb.Append(ReadChar());
                length--;
            }
            // A dot goes in only when another label follows, so no trailing dot appears before the
            // terminating zero.
            if (Peek() != 0) sb.Append('.');
        }
        return sb.ToString();
    }
}
