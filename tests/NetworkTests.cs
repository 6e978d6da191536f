using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ProctorReady;
using Xunit;

namespace ProctorReady.Tests
{
    public class NetworkTests
    {
        class Adapter : NetworkInterface
        {
            readonly string description;
            readonly NetworkInterfaceType kind;
            public Adapter(string description, NetworkInterfaceType kind) { this.description = description; this.kind = kind; }
            public override string Description { get { return description; } }
            public override NetworkInterfaceType NetworkInterfaceType { get { return kind; } }
        }

        [Fact]
        public void NetworkShowsTheConnectionsAndTheRouteOut()
        {
            using (var m = new Machine())
            {
                var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
                // The route is asked for this machine's own address, so it leaves through that adapter.
                var own = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => new { n.Name, a.Address })).First();
                Settings.Current.InternetAddress = own.Address.ToString();
                string text = m.Run("network");
                foreach (var n in up) Assert.Contains(n.Name + " (" + n.Description + "), ", text);
                Assert.Contains("Internet goes through: " + own.Name, text);
            }
        }

        [Fact]
        public void VpnIsKnownByItsKindOrItsDescription()
        {
            Assert.True(Network.IsVpn(new Adapter("WireGuard Tunnel", NetworkInterfaceType.Unknown)));
            Assert.True(Network.IsVpn(new Adapter("Work connection", NetworkInterfaceType.Ppp)));
            Assert.False(Network.IsVpn(new Adapter("Intel(R) Ethernet Connection I219-V", NetworkInterfaceType.Ethernet)));
        }

        [Fact]
        public void CompetingCountsOnlyRealConnectionsWithAGateway()
        {
            var s = new NetworkSnapshot();
            s.Connections.Add(new Connection { Name = "Ethernet", Description = "Intel(R) Ethernet", Kind = NetworkInterfaceType.Ethernet, HasGateway = true });
            s.Connections.Add(new Connection { Name = "Wi-Fi", Description = "Intel(R) Wi-Fi 6 AX201", Kind = NetworkInterfaceType.Wireless80211, HasGateway = true });
            s.Connections.Add(new Connection { Name = "NordVPN", Description = "NordLynx Tunnel", Kind = NetworkInterfaceType.Unknown, HasGateway = true });
            s.Connections.Add(new Connection { Name = "vEthernet (WSL)", Description = "Hyper-V Virtual Ethernet Adapter", Kind = NetworkInterfaceType.Ethernet, HasGateway = true });
            s.Connections.Add(new Connection { Name = "Ethernet 2", Description = "Realtek USB GbE", Kind = NetworkInterfaceType.Ethernet, HasGateway = false });
            Assert.Equal(new[] { "Ethernet", "Wi-Fi" }, Network.Competing(s).Select(c => c.Name));
        }
    }
}
