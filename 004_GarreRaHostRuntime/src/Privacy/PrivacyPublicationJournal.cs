/*
 * Journal type built from a root path, holding one static lock shared by all instances.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Storage;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class PrivacyPublicationJournal(string root)
{
    private static readonly object Gate = new();
}
