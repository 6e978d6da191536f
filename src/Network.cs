using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ProctorReady
{
    /// <summary>
    /// One network adapter that is up.
    /// </summary>
    public class Connection
    {
        public string Name;
        public string Description;
        public NetworkInterfaceType Kind;
        public bool HasGateway;
        public string Gateway;
    }

    public class NetworkSnapshot
    {
        public List<Connection> Connections = new List<Connection>();
        /// <summary>The adapters could not be read, so an empty list means that.</summary>
        public bool Failed;
    }

    // The connections Windows has up now, and which of them carries the internet traffic.
    public static class Network
    {
        // Words in the descriptions of adapters that belong to virtual machines, containers and
        // other software rather than to a cable or a radio. Lower case, matched by substring.
        public static readonly string[] VirtualWords = { "virtual", "hyper-v", "vmware", "virtualbox",
            "vethernet", "loopback", "npcap", "wan miniport", "bluetooth", "docker", "wsl" };

        // Words in the descriptions of VPN adapters.
        public static readonly string[] VpnWords = { "vpn", "tap-windows", "wintun", "wireguard",
            "openvpn", "tailscale", "zerotier", "anyconnect", "fortinet", "globalprotect", "pangp",
            "nordlynx", "proton" };

        public static bool IsVpn(NetworkInterface n)
        {
            return IsVpn(n.NetworkInterfaceType, n.Description);
        }

        // A dial-up style link is how Windows shows most built-in VPN connections.
        static bool IsVpn(NetworkInterfaceType kind, string description)
        {
            return kind == NetworkInterfaceType.Ppp || Checks.Has(description, VpnWords);
        }

        public static NetworkSnapshot Read()
        {
            var snap = new NetworkSnapshot();
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // The loopback adapter is always up and never a connection.
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var gw = n.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                        .FirstOrDefault(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));
                    snap.Connections.Add(new Connection
                    {
                        Name = n.Name,
                        Description = n.Description,
                        Kind = n.NetworkInterfaceType,
                        HasGateway = gw != null,
                        Gateway = gw == null ? null : gw.ToString()
                    });
                }
            }
            catch (Exception e)
            {
                snap.Failed = true;
                snap.Connections.Clear();
                Log.Write("Network adapters unreadable: " + e.Message);
            }
            return snap;
        }

        // At most six letters, as the network report pads it to six.
        public static string KindText(NetworkInterfaceType kind)
        {
            switch (kind)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                    return "Cable";
                case NetworkInterfaceType.Wireless80211: return "Wi-Fi";
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                    return "Mobile";
                case NetworkInterfaceType.Ppp: return "Dial";
                case NetworkInterfaceType.Tunnel: return "Tunnel";
                default: return "Other";
            }
        }

        /// <summary>
        /// The real connections that can reach the internet, so that Windows could switch between
        /// them during a test. VPN and virtual adapters ride on one of these and do not count.
        /// </summary>
        public static List<Connection> Competing(NetworkSnapshot s)
        {
            return s.Connections.Where(c => c.HasGateway && !IsVpn(c.Kind, c.Description)
                && c.Kind != NetworkInterfaceType.Tunnel && !Checks.Has(c.Description, VirtualWords)).ToList();
        }

        /// <summary>
        /// The adapter internet traffic leaves through now, or null when that cannot be read.
        /// Connecting a UDP socket sends nothing; it only makes the system pick the route and with
        /// it the local address.
        /// </summary>
        public static NetworkInterface CurrentInterface()
        {
            try
            {
                IPAddress local;
                IPAddress target = IPAddress.Parse(Settings.Current.InternetAddress);
                using (var s = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(target, 53);
                    local = ((IPEndPoint)s.LocalEndPoint).Address;
                }
                return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local)));
            }
            catch (Exception e)
            {
                Log.Write("Internet route unreadable: " + e.Message);
                return null;
            }
        }
    }
}
