/*
 * Holds a license state and its text as an immutable record.
 */
namespace GarreRa.HostRuntime.Support;
public sealed record ClientLicenseDocument(string State,string Text);
