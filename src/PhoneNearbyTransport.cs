/*
 * Registers the two phone message handlers and sends notices and loudspeaker packets to one player
 * ID through the module relay.
 */
namespace BravoLia.Telephone;

using LabFusion.Network;
using LabFusion.SDK.Modules;

public static class PhoneNearbyTransport
{
    public static void Register()
    {
        // Each handler is registered only if no handler of that type exists yet, so repeated calls
        // do not register it twice.
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneNoticeMessage)) == null)
        {
            ModuleMessageManager.RegisterHandler<PhoneNoticeMessage>();
        }
        if (ModuleMessageManager.GetHandlerByType(typeof(PhoneSpeakerMessage)) == null)
        {
            ModuleMessageManager.RegisterHandler<PhoneSpeakerMessage>();
        }
    }

    public static void Notice(PhoneNotice notice, byte target) =>
        MessageRelay.RelayModule<PhoneNoticeMessage, PhonePacket>(
            PhonePacket.From(notice),
            new MessageRoute(target, NetworkChannel.Reliable));

    /// <summary>
    /// Speaker audio goes over the unreliable channel, while notices use the reliable one.
    /// </summary>
    public static void Speaker(PhoneSpeakerPacket packet, byte target) =>
        MessageRelay.RelayModule<PhoneSpeakerMessage, PhoneSpeakerPacket>(
            packet,
            new MessageRoute(target, NetworkChannel.Unreliable));
}
