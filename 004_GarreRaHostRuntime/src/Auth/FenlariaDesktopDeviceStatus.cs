/*
 * Immutable record with one boolean, Trusted; two instances with the same flag compare equal.
 */
namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaDesktopDeviceStatus(bool Trusted);
