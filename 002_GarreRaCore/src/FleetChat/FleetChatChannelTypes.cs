/*
 * Holds the channel type string used for fleet chat channels.
 */
namespace GarreRa.Core.FleetChat;

public static class FleetChatChannelTypes
{
    public const string Fleet = "fleet";
}
