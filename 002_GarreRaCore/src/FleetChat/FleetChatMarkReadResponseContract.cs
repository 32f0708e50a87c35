/*
 * Carries a channel id with a ReadThroughSequence number as an immutable record; equality compares
 * both values, and Deconstruct returns them in constructor order.
 */
namespace GarreRa.Core.FleetChat;

public sealed record FleetChatMarkReadResponseContract
{
    public FleetChatMarkReadResponseContract(string ChannelId, long ReadThroughSequence)
    {
        this.ChannelId = ChannelId;
        this.ReadThroughSequence = ReadThroughSequence;
    }

    public string ChannelId { get; init; }

    public long ReadThroughSequence { get; init; }

    public void Deconstruct(out string ChannelId, out long ReadThroughSequence)
    {
        ChannelId = this.ChannelId;
        ReadThroughSequence = this.ReadThroughSequence;
    }
}
