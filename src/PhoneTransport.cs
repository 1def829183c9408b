/*
 * Registers the two phone message handlers, then relays commands to the server and views back to
 * one player, each wrapped in a PhonePacket on the reliable channel.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace BravoLia.Telephone;

/// <summary>One channel for all phone commands and replies.</summary>
public static class PhoneTransport
{
    public static void Register()
    {
        // Looking up an existing handler first lets Register be called repeatedly without
        // registering twice.
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneCommandMessage)) == null)
            ModuleMessageManager.RegisterHandler<PhoneCommandMessage>();
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneViewMessage)) == null)
            ModuleMessageManager.RegisterHandler<PhoneViewMessage>();
    }

    public static void Send(PhoneCommand command) => MessageRelay.RelayModule<PhoneCommandMessage, PhonePacket>(
        PhonePacket.From(command), CommonMessageRoutes.ReliableToServer);

    public static void Reply(PhoneView view, byte id) => MessageRelay.RelayModule<PhoneViewMessage, PhonePacket>(
        PhonePacket.From(view), new MessageRoute(id, NetworkChannel.Reliable));
}
