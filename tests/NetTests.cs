using System.Net;
using System.Net.Sockets;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class NetTests : GameTest
{
    private static byte[] Wire(string payload)
    {
        using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(payload);
        return writer.ToArray();
    }

    private static string OneOrb(int id) => Messages.Orbs(new[] { new OrbInfo { Id = id, Kind = TrinketKind.WardCharm, X = 1f } });

    [Fact]
    public void A_client_applies_what_the_server_sends_and_drops_what_another_sends()
    {
        // The host's side of the connection: it hands out client id 1.
        var host = new TcpListener(IPAddress.Loopback, 0);
        host.Start();
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Object.DontDestroyOnLoad(manager);
        try
        {
            var port = ((IPEndPoint)host.LocalEndpoint).Port;
            var accept = System.Threading.Tasks.Task.Run(() =>
            {
                var client = host.AcceptTcpClient();
                client.GetStream().Write(System.BitConverter.GetBytes(1UL));
                return client;
            });
            manager.StartClient(port);
            Game.NewMission(local: 1);
            Assert.False(HostDirector.Active);

            manager.CustomMessagingManager.Receive(0, Net.MessageName, Wire(OneOrb(41)));
            Assert.Contains(41, ClientView.Orbs.Keys);
            manager.CustomMessagingManager.Receive(2, Net.MessageName, Wire(OneOrb(42)));
            Assert.DoesNotContain(42, ClientView.Orbs.Keys);
            accept.Result.Close();
        }
        finally
        {
            manager.Shutdown();
            Object.Destroy(manager.gameObject);
            host.Stop();
        }
    }

    [Fact]
    public void The_host_applies_its_own_message_once()
    {
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Object.DontDestroyOnLoad(manager);
        try
        {
            manager.StartHost(0);
            Game.NewMission();
            var heard = 0;
            System.Action<TrinketMessage> count = _ => heard++;
            Net.Received += count;
            Net.SendToAll(OneOrb(43));
            manager.CustomMessagingManager.Receive(0, Net.MessageName, Wire(OneOrb(43)));
            Net.Received -= count;
            Assert.Equal(1, heard);
        }
        finally
        {
            manager.Shutdown();
            Object.Destroy(manager.gameObject);
        }
    }
}
