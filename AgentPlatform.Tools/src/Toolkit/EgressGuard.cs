namespace AgentPlatform.Tools.Toolkit;

using Microsoft.Extensions.Options;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;

/// <summary>
/// Raised when the guarded handler refuses an outbound connection. The message names the host and
/// the refused address, because "egress denied" with nothing else is not actionable.
/// </summary>
public sealed class EgressDeniedException : IOException
{
    /// <summary>Initializes an instance with the refusal message.</summary>
    public EgressDeniedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Vets an outbound destination before a connection is opened to it. The vetting is resolve-time
/// and per connection, so a name that points at a permitted address now and an internal one later
/// is refused at the later connection — no window between check and connect through the same
/// handler that will make it.
/// </summary>
public static class EgressGuard
{
    // Loopback, private, link-local, shared, benchmark, multicast and reserved ranges.
    private static readonly IPNetwork[] BlockedNetworks =
    [
        IPNetwork.Parse("0.0.0.0/8"),
        IPNetwork.Parse("10.0.0.0/8"),
        IPNetwork.Parse("100.64.0.0/10"),
        IPNetwork.Parse("127.0.0.0/8"),
        IPNetwork.Parse("169.254.0.0/16"),
        IPNetwork.Parse("172.16.0.0/12"),
        IPNetwork.Parse("192.0.0.0/24"),
        IPNetwork.Parse("192.168.0.0/16"),
        IPNetwork.Parse("198.18.0.0/15"),
        IPNetwork.Parse("224.0.0.0/4"),
        IPNetwork.Parse("240.0.0.0/4"),
        IPNetwork.Parse("::/96"),
        IPNetwork.Parse("::1/128"),
        IPNetwork.Parse("64:ff9b::/96"),
        IPNetwork.Parse("fc00::/7"),
        IPNetwork.Parse("fe80::/10"),
        IPNetwork.Parse("ff00::/8"),
    ];

    /// <summary>Resolves a host name, so the vetting can run against the full answer set.</summary>
    public delegate Task<IPAddress[]> Resolver(string host, CancellationToken ct);

    /// <summary>
    /// Whether an address is loopback, link-local, private, or another range a model has no
    /// business reaching through a fetch tool.
    /// </summary>
    public static bool IsBlockedAddress(IPAddress address)
    {
        // An IPv4-mapped IPv6 address would otherwise match none of the IPv4 ranges.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4(); // catches ::ffff:127.0.0.1 spelled as an IPv6 literal
        }

        return BlockedNetworks.Any(network => network.Contains(address));
    }

    /// <summary>
    /// A handler whose ConnectCallback resolves the host, vets the full answer set, and only then
    /// connects — to one of the vetted addresses, not a re-resolution. Redirects are disabled, and
    /// the system proxy is ignored so a configured proxy cannot relocate the connection past the
    /// vetting.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(Resolver? resolver = null)
    {
        // The resolver can be replaced, so the vetting can be exercised without real DNS.
        Resolver resolve = resolver ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));

        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            ConnectCallback = async (context, ct) =>
            {
                // A bracketed IPv6 literal such as [::1] is unwrapped so it parses as an address
                // and skips DNS.
                string host = context.DnsEndPoint.Host.Trim('[', ']');
                IPAddress[] addresses = IPAddress.TryParse(host, out var literal)
                    ? [literal]
                    : await resolve(host, ct).ConfigureAwait(false);
                Vet(host, addresses); // every answer must pass, not the first

                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    // The socket connects only to the addresses just vetted, so a second lookup
                    // cannot substitute a different answer.
                    await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // On failure the socket is not yet owned by a stream, so it is disposed here
                    // before rethrowing.
                    socket.Dispose();
                    throw;
                }
            },
        };
    }

    /// <summary>Throws when any resolved address is blocked — one bad answer is enough to refuse.</summary>
    public static void Vet(string host, IReadOnlyList<IPAddress> addresses)
    {
        // An empty answer is refused rather than letting the connect fail with a less specific
        // error.
        if (addresses.Count == 0)
        {
            throw new EgressDeniedException($"egress denied: {host} did not resolve to any address");
        }

        // One bad answer is enough — an attacker's multi-record reply cannot pick the safe one.
        var blocked = addresses.FirstOrDefault(IsBlockedAddress);
        if (blocked is not null)
        {
            throw new EgressDeniedException($"egress denied: {host} resolves to internal address {blocked}");
        }
    }
}
