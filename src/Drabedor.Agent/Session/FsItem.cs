namespace Drabedor.Agent.Session;

/// <summary>Bir listeleme satırı: ad, tam yol, klasör mü, boyut (bytes), son değişim (Unix ms UTC).</summary>
internal sealed record FsItem(string n, string p, bool d, long s, long m);
