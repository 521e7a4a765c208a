/*
 * Sends the mod's named message over real Unity Netcode connections on the loopback. A client
 * takes orb lists only from the server. A host sends a connected client Taken and Buff messages
 * when that client's wizard picks up a trinket. Each test owns a NetworkManager and shuts it down
 * and destroys it in finally.
 */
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
        // The buffer is sized at two bytes per character plus 64 spare for the string's framing.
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
            // On accept, the listener sends the 8 bytes of client id 1.
            var accept = System.Threading.Tasks.Task.Run(() =>
            {
                var client = host.AcceptTcpClient();
                client.GetStream().Write(System.BitConverter.GetBytes(1UL));
                return client;
            });
            manager.StartClient(port);
            Game.NewMission(local: 1);
            Assert.False(HostDirector.Active);

            // Sender 0 is the server, so orb 41 appears, while the same kind of message from
            // client 2 is ignored.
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
    public void The_host_tells_a_connected_client_that_its_wizard_took_a_trinket_and_got_the_buff()
    {
        // Binding port 0 and stopping at once finds a free port for the host to start on.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Object.DontDestroyOnLoad(manager);
        try
        {
            manager.StartHost(port);
            // Client 1's end of the connection, read as it comes off the wire.
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = 5000;
            var wire = new System.IO.BinaryReader(client.GetStream());
            // The first 8 bytes on the wire are the client id that the host handed out.
            Assert.Equal(1UL, wire.ReadUInt64());
            var mission = Game.NewMission();
            HostDirector.Spawn(new Vector3(10f, 0f, 0f), TrinketKind.HasteRune, "test");
            mission.AddWizard(1, new Vector3(10f, 0f, 0f));
            Game.Run(1.1f);

            TrinketMessage taken = null, buff = null;
            // Each frame is the message name followed by a length-prefixed block that holds the
            // payload string. Reading stops at the first Buff, so the Taken must arrive before it.
            while (buff == null)
            {
                Assert.Equal(Net.MessageName, wire.ReadString());
                using var reader = new FastBufferReader(wire.ReadBytes(wire.ReadInt32()), Allocator.Temp);
                reader.ReadValueSafe(out string payload);
                var message = Messages.Decode(payload);
                if (message.Type == MessageType.Taken) taken = message;
                if (message.Type == MessageType.Buff) buff = message;
            }
            Assert.Equal((1UL, TrinketKind.HasteRune), (taken.Client, taken.Kind));
            Assert.Equal((1UL, TrinketKind.HasteRune), (buff.Client, buff.Kind));
        }
        finally
        {
            manager.Shutdown();
            Object.Destroy(manager.gameObject);
        }
    }
}
