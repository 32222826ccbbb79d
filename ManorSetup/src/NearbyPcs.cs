using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Manor.Setup;

/// <summary>
/// The license's other PCs on this network, to import a manor from: one broadcast asking who holds
/// this licence, and the answers that come back within a moment.
/// </summary>
internal static class NearbyPcs
{
    /// <summary>The UDP port a Castellan answers on.</summary>
    public const int Port = 47913;

    /// <summary>How long the answers are waited for.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Asks with {seek:"castellan", lic, id, name}; a PC on the same licence answers {lic, id, name}.
    /// This PC's own answer, other licences' and what doesn't read are left out; each PC is listed once.
    /// </summary>
    public static async Task<IReadOnlyList<NearbyPc>> SeekAsync(string lic, string id, string name)
    {
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var ask = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { seek = "castellan", lic, id, name }));
        await udp.SendAsync(ask, ask.Length, new IPEndPoint(IPAddress.Broadcast, Port));
        var found = new List<NearbyPc>();
        var until = DateTime.UtcNow + Wait;
        while (DateTime.UtcNow < until)
        {
            var receive = udp.ReceiveAsync();
            if (await Task.WhenAny(receive, Task.Delay(until - DateTime.UtcNow)) != receive) break;
            var got = await receive;
            try
            {
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(got.Buffer));
                var o = doc.RootElement;
                string? Str(string n) => Staff.Str(o, n);
                if (Str("lic") == lic && Str("id") is { Length: > 0 } pc && pc != id && !found.Any(f => f.Id == pc))
                    found.Add(new NearbyPc(pc, Str("name") is { Length: > 0 } n ? n : pc, got.RemoteEndPoint.Address.ToString()));
            }
            catch (JsonException) { }
        }
        return found;
    }
}
