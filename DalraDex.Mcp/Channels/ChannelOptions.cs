/*
 * Holds the configurable folders under which channel data and legacy sessions live.
 */
using DalraDex.Rag;
namespace DalraDex.Mcp.Channels;

public sealed class ChannelOptions
{
    public string ChannelsBasePath { get; set; } = FilerPaths.In("channels");
    public string LegacySessionsPath { get; set; } = FilerPaths.In("sessions");
}
