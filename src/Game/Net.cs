using System;
using Il2CppInterop.Runtime;
using SpellBrigadeTrinkets.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game
{
    /// <summary>
    /// The one named-message channel this mod talks on, and the only place that touches <c>Unity.Netcode</c>.
    ///
    /// <para>The server sends each message to every other connected client; every peer also delivers its own messages
    /// locally. Incoming messages are only accepted from the server.</para>
    /// </summary>
    internal static class Net
    {
        /// <summary>The one message this mod sends.</summary>
        public const string MessageName = "SpellBrigadeTrinkets.State";

        /// <summary>Netcode's client id of the server.</summary>
        public const ulong ServerClientId = 0UL;

        /// <summary>
        /// Built once and kept, so each registration reuses the same converted delegate.
        /// </summary>
        private static CustomMessagingManager.HandleNamedMessageDelegate _handler;
        /// <summary>
        /// The native pointer of the CustomMessagingManager the handler is on. A new manager after
        /// reconnecting has a different pointer, so it triggers a new registration.
        /// </summary>
        private static IntPtr _registeredOn = IntPtr.Zero;

        /// <summary>Raised with every decoded message.</summary>
        public static Action<TrinketMessage> Received;

        /// <summary>The live singleton, or null when it cannot be reached.</summary>
        public static NetworkManager Manager
        {
            // Reading the singleton can throw before Netcode is up, and that case is treated as
            // unreachable.
            get { try { return NetworkManager.Singleton; } catch { return null; } }
        }

        public static bool Connected(NetworkManager nm)
        {
            return nm != null && nm.IsListening && nm.CustomMessagingManager != null;
        }

        /// <summary>Nobody to relay to and nothing to stay consistent with when offline, so the local player is the authority.</summary>
        public static bool IsAuthority(NetworkManager nm) => !Connected(nm) || nm.IsServer;

        /// <summary>
        /// Offline this is 0, the same as ServerClientId, which fits the local player being the
        /// authority.
        /// </summary>
        public static ulong LocalClientId(NetworkManager nm) => Connected(nm) ? nm.LocalClientId : 0UL;

        /// <summary>Registers the named-message handler, once per CustomMessagingManager.</summary>
        public static void EnsureHandler(NetworkManager nm)
        {
            // Cleared on disconnect, so the next session registers again even if it reuses the
            // same pointer.
            if (!Connected(nm)) { _registeredOn = IntPtr.Zero; return; }
            var messaging = nm.CustomMessagingManager;
            if (_registeredOn == messaging.Pointer) return;

            ModLog.Step("Net: registering the named message handler");
            if (_handler == null)
                _handler = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    new Action<ulong, FastBufferReader>(OnReceived));
            messaging.RegisterNamedMessageHandler(MessageName, _handler);
            _registeredOn = messaging.Pointer;
            ModLog.Info($"Listening for trinket messages ({(nm.IsServer ? "host" : "client")}, client id {nm.LocalClientId}).");
        }

        /// <summary>Sends one message to everybody.
        /// As the server that is every other connected client; in every case the message is also delivered locally.</summary>
        public static void SendToAll(string payload)
        {
            var nm = Manager;
            if (Connected(nm) && nm.IsServer)
            {
                try
                {
                    // Room for two bytes a character plus the length prefix. A 100-character
                    // payload gets 264 bytes.
                    using (var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp))
                    {
                        writer.WriteValueSafe(payload);
                        foreach (var player in Players.All)
                        {
                            var id = player.Client;
                            // The host's own copy comes from Deliver below, not from the network.
                            if (id == nm.LocalClientId) continue;
                            // The one writer is sent to each client in turn. ReliableSequenced
                            // keeps the messages in order.
                            nm.CustomMessagingManager.SendNamedMessage(MessageName, id, writer, NetworkDelivery.ReliableSequenced);
                        }
                    }
                }
                catch (Exception e) { ModLog.ErrorThrottled("send", e, Time.unscaledTime, 10f); }
            }
            // Runs offline, as a client, and after a failed send alike, so the local copy is
            // always delivered.
            Deliver(payload);
        }

        /// <summary>Handles one incoming message: it is accepted only from the server, and only when we are not the
        /// server ourselves.</summary>
        private static void OnReceived(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Read with two-byte characters (false), matching how SendToAll writes the
                // payload.
                reader.ReadValueSafe(out string payload, false);
                // Only the server sends this message, so anything from another sender is dropped.
                if (sender != ServerClientId) return;
                var nm = Manager;
                // The host already delivered its own message in SendToAll, so a second copy would
                // be applied twice.
                if (nm != null && nm.IsServer) return;
                Deliver(payload);
            }
            catch (Exception e) { ModLog.ErrorThrottled("receive", e, Time.unscaledTime, 10f); }
        }

        private static void Deliver(string payload)
        {
            var message = Messages.Decode(payload);
            // An undecodable payload is dropped, with a warning logged only the first time.
            if (message == null) { ModLog.WarnOnce("bad-payload", $"Ignored a trinket message this version doesn't understand: '{payload}'."); return; }
            Received?.Invoke(message);
        }
    }
}
