/*
 * A ticket string with its expiry instant, and a record that pairs that ticket with an OAuth
 * session.
 */
using System;

namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaWebSocketTicket(
    string Ticket,
    DateTimeOffset ExpiresAt);

public sealed record FenlariaWebSocketTicketResult(
    FenlariaWebSocketTicket Ticket,
    FenlariaOAuthSession ActiveSession);
