/*
 * Builds an HttpClient whose new connections are opened only by a custom callback. The callback
 * accepts nothing but the archive URL on port 443, requires the approved adapter (matched by GUID)
 * to be Up, resolves the host through that adapter's DNS for each address family, and binds each
 * socket to the adapter's address and interface index. A network status event, and each call to
 * Check, compares the current profile with the approved one and cancels the shared Changed token
 * on a mismatch. Check runs before resolving, before each attempt and after each connect.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LanleLia;

// Connects only to the fixed archive URL, so every redirect or pooled
// connection to a different endpoint fails. Reconnection rechecks the
// system-approved adapter and binds the new TCP socket to that adapter.
internal sealed class AudioLibraryConnection : IAudioLibraryConnection
{
    private const SocketOptionName UnicastInterface = (SocketOptionName)31;

    /// <summary>
    /// Profile captured at construction; a later profile that compares unequal to it counts as a
    /// network change.
    /// </summary>
    private readonly AudioNetworkProfile approved;
    /// <summary>
    /// Cancelled on a detected profile change or on disposal, and never reset, so returning to the
    /// approved network does not clear it.
    /// </summary>
    private readonly CancellationTokenSource changed = new();
    /// <summary>
    /// Serializes the profile check with Dispose, so Cancel is never called on a disposed source.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;
    public HttpClient Client { get; }
    public CancellationToken Changed { get; }

    internal AudioLibraryConnection(AudioNetworkProfile approved)
    {
        this.approved = approved;
        Changed = changed.Token;
        // The overall timeout is infinite, so only the 30-second connect timeout and the caller's
        // tokens bound a request.
        Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectCallback = Connect,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            MaxResponseDrainSize = 0
        }) { Timeout = Timeout.InfiniteTimeSpan };
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += NetworkChanged;
    }

    private void NetworkChanged(object? sender)
    {
        lock (gate)
        {
            // A matching profile leaves the token untouched, and events after disposal are
            // ignored.
            if (!disposed && approved != AudioNetworkProfile.Current())
            {
                changed.Cancel();
            }
        }
    }
    public void Check()
    {
        // Runs the comparison directly, so a change is caught even when no event has fired yet.
        NetworkChanged(this);
        Changed.ThrowIfCancellationRequested();
    }

    private async ValueTask<Stream> Connect(SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        Check();
        Uri archive = new(AudioLibraryCatalog.Archive);
        // An exact URI match is required, so a redirect target or any other request fails before a
        // socket exists.
        if (context.InitialRequestMessage.RequestUri != archive || context.DnsEndPoint.Host != archive.Host || context.DnsEndPoint.Port != 443)
        {
            throw new IOException("audio_range_rejected");
        }
        // Either the caller's cancellation or a network change aborts DNS and connect.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, Changed);
        CancellationToken token = linked.Token;
        // An adapter whose Id is not a GUID, does not match, or is not Up counts as missing.
        NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => Guid.TryParse(n.Id, out Guid id) && id == approved.Adapter
                && n.OperationalStatus == OperationalStatus.Up);
        if (adapter == null)
        {
            throw new IOException("audio_network_changed");
        }
        IPInterfaceProperties properties = adapter.GetIPProperties();
        // IPv4 is tried first, then IPv6; a family without a usable address or interface index is
        // skipped.
        foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            IPAddress[] local = properties.UnicastAddresses.Select(x => x.Address)
                .Where(a => a.AddressFamily == family && !a.IsIPv6LinkLocal && !IPAddress.IsLoopback(a)).ToArray();
            if (local.Length == 0)
            {
                continue;
            }
            int? index = family == AddressFamily.InterNetwork
                ? properties.GetIPv4Properties()?.Index
                : properties.GetIPv6Properties()?.Index;
            // A missing or nonpositive index would make the adapter-targeted resolve throw, so the
            // family is skipped instead.
            if (!index.HasValue || index.Value <= 0)
            {
                continue;
            }
            Check();
            // The shared resolver API can target a physical adapter. Query A
            // and AAAA separately and never fall back to the default resolver.
            IPAddress[] remote = await Task.Run(() => AdapterDns.Resolve(archive.Host, index.Value, family),
                token).WaitAsync(token);
            // Each remote and local pair is tried in order; for example, 2 remote and 1 local IPv4
            // address give up to 2 attempts before IPv6.
            foreach (IPAddress endpoint in remote)
            {
                foreach (IPAddress address in local)
                {
                    Check();
                    // A connect failure from one adapter or protocol tries the
                    // next approved candidate.
                    Socket socket = new(family, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        bool v4 = family == AddressFamily.InterNetwork;
                        // The IPv4 index is converted to network byte order, while the IPv6 index
                        // is passed unchanged.
                        socket.SetSocketOption(v4 ? SocketOptionLevel.IP : SocketOptionLevel.IPv6,
                            UnicastInterface,
                            v4 ? IPAddress.HostToNetworkOrder(index.Value) : index.Value);
                        // Port 0 lets the system pick the local port on the chosen address.
                        socket.Bind(new IPEndPoint(address, 0));
                        await socket.ConnectAsync(new IPEndPoint(endpoint, 443), token);
                        // A change during the handshake throws here, and the general catch closes
                        // the new socket.
                        Check();
                        // The stream owns the socket, so disposing the stream closes it.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException)
                    {
                        socket.Dispose();
                    }
                    catch
                    {
                        // Cancellation, the Check exception and any other non-socket error close
                        // the socket and propagate.
                        socket.Dispose();
                        throw;
                    }
                }
            }
        }
        // Reached only after every family and candidate pair has failed or been skipped.
        throw new IOException("audio_network_unavailable");
    }

    public void Dispose()
    {
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= NetworkChanged;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            // Cancels before disposing the client, so in-flight connects observe Changed.
            changed.Cancel();
            Client.Dispose();
            changed.Dispose();
        }
    }
}

/// <summary>
/// Wraps the native DNS query so it is restricted to one interface index and returns raw address
/// records.
/// </summary>
internal static class AdapterDns
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Query
    {
        /// <summary>
        /// Servers, Callback and Context stay zero in every request built here.
        /// </summary>
        public uint Version;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        public ushort Type;
        public ulong Options;
        public nint Servers;
        public uint InterfaceIndex;
        public nint Callback;
        public nint Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Result
    {
        public uint Version;
        public int Status;
        public ulong Options;
        public nint Records;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecordHeader
    {
        public nint Next;
        public nint Name;
        public ushort Type;
        public ushort Length;
        public uint Flags;
        public uint Ttl;
        public uint Reserved;
    }

    [DllImport("dnsapi.dll")]
    private static extern int DnsQueryEx(ref Query request, ref Result result, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern void DnsFree(nint records, int freeType);

    /// <summary>
    /// Returns distinct addresses of the requested family, or an empty array on any query failure.
    /// It throws only for a nonpositive index.
    /// </summary>
    internal static IPAddress[] Resolve(string host, int index, AddressFamily family)
    {
        if (index <= 0)
        {
            throw new IOException("audio_network_unavailable");
        }
        bool v4 = family == AddressFamily.InterNetwork;
        Query q = new()
        {
            Version = 1,
            Name = host,
            Type = (ushort)(v4 ? 1 : 28),
            InterfaceIndex = (uint)index
        };
        Result r = new() { Version = 1 };
        List<IPAddress> items = [];
        try
        {
            // A nonzero return or status yields an empty array, and the finally block still frees
            // any records.
            if (DnsQueryEx(ref q, ref r, 0) != 0 || r.Status != 0)
            {
                return [];
            }
            nint p = r.Records;
            while (p != 0)
            {
                // Walks the native linked list through Next, with each record's data stored right
                // after its header.
                RecordHeader h = Marshal.PtrToStructure<RecordHeader>(p);
                // Only records of the queried type with a 4- or 16-byte address are kept; other
                // records in the chain are skipped.
                if (h.Type == q.Type && h.Length == (v4 ? 4 : 16))
                {
                    byte[] data = new byte[h.Length];
                    Marshal.Copy(p + Marshal.SizeOf<RecordHeader>(), data, 0, data.Length);
                    items.Add(new IPAddress(data));
                }
                p = h.Next;
            }
            return items.Distinct().ToArray();
        }
        finally
        {
            // Frees the record list on every path, including early returns.
            if (r.Records != 0) DnsFree(r.Records, 1);
        }
    }
}
