namespace Drabedor.Agent.Session;

/// <summary>
/// Sunucudan gelen ICE sunucusu (STUN/TURN) yapılandırması.
/// </summary>
internal sealed record IceServer(string[] Urls, string Username, string Credential);
