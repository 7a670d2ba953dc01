// Stand-in for the game's own clan system: a local backend, found by WardenCore's adapter under
// one of the names it probes, holding only what the adapter reads.
using System.Collections.Generic;
using System.Linq;

public class LocalClan
{
    public long ClanId;
    public string Name, Tag, Motd = "";
    public int Color;
    public long Score;
    public ulong Creator;
    public List<LocalClanMember> Members = new();
}

public class LocalClanMember
{
    public ulong SteamId;
    public string Role = "member";
}

public class LocalClanBackend
{
    public static LocalClanBackend Instance { get; } = new();
    public List<LocalClan> Clans = new();

    public List<LocalClan> GetAll() => Clans;
    public LocalClan Get(long id) => Clans.FirstOrDefault(c => c.ClanId == id);
    public LocalClan FindByName(string name) => Clans.FirstOrDefault(c => c.Name == name);
    public LocalClan GetClanForPlayer(ulong steamId) => Clans.FirstOrDefault(c => c.Members.Any(m => m.SteamId == steamId));
}
