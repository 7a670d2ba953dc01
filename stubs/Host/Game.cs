// Stand-in for the game server's own types (global namespace, ConVar, Network, Rust, ProtoBuf,
// Facepunch): only what the plugins and WardenCore call, each doing the plain work on the
// stand-in world kept by StandIn.Server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

public class ConsoleSystem
{
    public class Option
    {
        public static Option Server => new Option();
    }

    public class Arg
    {
        public string[] Args;
        public string FullString = "";
        public bool IsServerside = true;
        public List<string> Replies = new();

        public void ReplyWith(string message) { Replies.Add(message); StandIn.Server.Print(message); }
        public string GetString(int i, string def = "") => Args != null && i < Args.Length ? Args[i] : def;
        public bool GetBool(int i, bool def = false) => Args != null && i < Args.Length && bool.TryParse(Args[i], out var b) ? b : def;
    }

    public static string Run(Option option, string command, params object[] args)
    {
        var line = args.Length == 0 ? command : command + " " + string.Join(" ", args);
        return string.Join("\n", StandIn.Server.Console(line));
    }
}

public static class ConsoleNetwork
{
    /// <summary>
    /// Only chat.add is acted on here, and only its last argument is printed as a delivery to all;
    /// the game sends any console command to every client.
    /// </summary>
    public static void BroadcastToAllClients(string command, params object[] args)
    {
        if (command == "chat.add") StandIn.Server.Deliver("all", args.Last()?.ToString());
    }
}

public class BaseNetworkable
{
    public enum DestroyMode { None, Gib }

    public static readonly EntityList serverEntities = new();

    public Network.Networkable net;
    public string PrefabName = "";
    public string ShortPrefabName => System.IO.Path.GetFileNameWithoutExtension(PrefabName);
    public Transform transform = new();
    public bool IsDestroyed;
    public bool enabled = true;
    public BaseNetworkable parent;

    public virtual void Spawn()
    {
        net = new Network.Networkable { ID = new NetworkableId(StandIn.Server.NextId()) };
        serverEntities.Add(this);
        StandIn.Server.OnSpawned(this);
    }

    public void Kill(DestroyMode mode = DestroyMode.None, bool allowNetworkDestroy = true)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        foreach (var child in serverEntities.Where(e => e.parent == this)) child.Kill(mode);
        serverEntities.Remove(this);
        StandIn.Server.CallHook("OnEntityKill", this);
    }

    /// <summary>
    /// Only the parent field is set here, and the flags are ignored; the game also reparents the
    /// transform.
    /// </summary>
    public void SetParent(BaseEntity entity, bool worldPositionStays = false, bool sendImmediate = false) => parent = entity;
    /// <summary>
    /// Both network updates do nothing here; in the game they send the entity's state to clients.
    /// </summary>
    public void SendNetworkUpdate(BasePlayer.NetworkQueue queue = BasePlayer.NetworkQueue.Update) { }
    public void SendNetworkUpdateImmediate(bool justCreated = false) { }
}

/// <summary>The live entities; enumerating takes a copy, so an entity may die while it is listed.</summary>
public class EntityList : IEnumerable<BaseNetworkable>
{
    readonly List<BaseNetworkable> _list = new();
    public void Add(BaseNetworkable e) => _list.Add(e);
    public void Remove(BaseNetworkable e) => _list.Remove(e);
    public void Clear() => _list.Clear();
    public IEnumerator<BaseNetworkable> GetEnumerator() => _list.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct NetworkableId
{
    public ulong Value;
    public NetworkableId(ulong value) { Value = value; }
}

public class BaseEntity : BaseNetworkable
{
    public enum GiveItemReason { Generic, ResourceHarvested, PickedUp, Crafted }

    public ulong OwnerID;
    public ulong skinID;

    /// <summary>How far a tool cupboard's building reaches.</summary>
    public const float BuildingRange = 30f;

    /// <summary>The tool cupboard whose building holds this entity.</summary>
    public BuildingPrivlidge GetBuildingPrivilege() =>
        serverEntities.OfType<BuildingPrivlidge>().Where(tc => tc != this && Vector3.Distance(tc.transform.position, transform.position) <= BuildingRange)
            .OrderBy(tc => Vector3.Distance(tc.transform.position, transform.position)).FirstOrDefault()
        ?? this as BuildingPrivlidge;
}

public class BaseCombatEntity : BaseEntity
{
    public float health = 100f;
    public float maxHealth = 100f;
    public float MaxHealth() => maxHealth;
    public void SetHealth(float value) => health = value;

    public void Hurt(float amount, Rust.DamageType type = Rust.DamageType.Generic, BaseEntity attacker = null)
    {
        var info = new HitInfo { Initiator = attacker, HitEntity = this };
        info.damageTypes.Set(type, amount);
        StandIn.Server.Damage(this, info);
    }
}

public class DecayEntity : BaseCombatEntity { }
public class BuildingBlock : DecayEntity { public BuildingBlock() { health = maxHealth = 500f; } }
public class StorageContainer : DecayEntity { public ItemContainer inventory = new(12); }
public class LootContainer : StorageContainer { }
public class BuildingPrivlidge : StorageContainer
{
    public HashSet<ulong> authorizedPlayers = new();
    public bool IsAuthed(BasePlayer player) => authorizedPlayers.Contains(player.userID);

    /// <summary>The building blocks and owned entities within BuildingRange.</summary>
    public BuildingManager.Building GetBuilding()
    {
        // Membership here is by distance alone, so a wall 31 units from the cupboard is left out
        // even when joined to the base; the game links entities by building, not distance.
        var near = serverEntities.OfType<DecayEntity>().Where(e => e != this && Vector3.Distance(e.transform.position, transform.position) <= BuildingRange).ToList();
        return new BuildingManager.Building
        {
            buildingBlocks = near.OfType<BuildingBlock>().ToList(),
            decayEntities = near.Where(e => e.OwnerID != 0).ToList(),
        };
    }
}
public class BaseOven : StorageContainer { }
public class Door : DecayEntity { }
public class SleepingBag : DecayEntity { }
public class Barricade : DecayEntity { }
public class AutoTurret : DecayEntity { }
public class BaseVehicle : BaseCombatEntity { }
public class BaseNpc : BaseCombatEntity { }
public class CollectibleEntity : BaseEntity { }
public class MapMarker : BaseEntity { }
public class VendingMachineMapMarker : MapMarker { public string markerShopName; }
public class MapMarkerGenericRadius : MapMarker
{
    public float radius, alpha;
    public Color color1, color2;
    public void SendUpdate(bool b = true) { }
}

public static class BuildingManager
{
    public class Building
    {
        public List<BuildingBlock> buildingBlocks = new();
        public List<DecayEntity> decayEntities = new();
    }
}

public class ResourceDispenser { }

public class Planner : BaseEntity
{
    public BasePlayer owner;
    public BasePlayer GetOwnerPlayer() => owner;
}

public class Construction
{
    public string fullName;
    public struct Target { }
}

public class HitInfo
{
    public BaseEntity Initiator;
    public BaseEntity HitEntity;
    public bool isHeadshot;
    public Rust.DamageTypeList damageTypes = new();
    public BasePlayer InitiatorPlayer => Initiator as BasePlayer;
}

public class PlayerEyes { public Quaternion rotation; }

public class BasePlayer : BaseCombatEntity
{
    public enum NetworkQueue { Update, UpdateDistance }

    public class SpawnPoint
    {
        public Vector3 pos;
        public Quaternion rot;
    }

    public static readonly List<BasePlayer> activePlayerList = new();
    public static readonly List<BasePlayer> sleepingPlayerList = new();

    public ulong userID;
    public string displayName;
    public bool IsConnected;
    public bool IsDead;
    public double connectedAt;
    public PlayerInventory inventory;
    public PlayerEyes eyes = new();
    public PlayerBlueprints blueprints;
    public ProtoBuf.PersistantPlayer PersistantPlayerInfo = new();
    public RelationshipManager.PlayerTeam Team;

    public BasePlayer() { inventory = new PlayerInventory(); blueprints = new PlayerBlueprints(this); }

    public string UserIDString => userID.ToString();
    public virtual bool IsNpc => false;
    public float secondsConnected => IsConnected ? (float)(StandIn.Server.Clock - connectedAt) : 0f;

    public static BasePlayer FindByID(ulong id) => activePlayerList.FirstOrDefault(p => p.userID == id);
    public static BasePlayer FindSleeping(ulong id) => sleepingPlayerList.FirstOrDefault(p => p.userID == id);

    /// <summary>
    /// Only chat.add is handled here, printed as a delivery to this player; the game sends any
    /// command to the client.
    /// </summary>
    public void SendConsoleCommand(string command, params object[] args)
    {
        if (command == "chat.add") StandIn.Server.Deliver(displayName, args.Last()?.ToString());
    }

    public void Teleport(Vector3 position)
    {
        transform.position = position;
        StandIn.Server.Print($"[teleport] {displayName} to {position}");
    }

    public void GiveItem(Item item, GiveItemReason reason = GiveItemReason.Generic)
    {
        if (!item.MoveToContainer(inventory.containerMain) && !item.MoveToContainer(inventory.containerBelt))
            item.Drop(transform.position, Vector3.zero);
    }
}

/// <summary>A scientist: a player that is an NPC.</summary>
public class NPCPlayer : BasePlayer { public override bool IsNpc => true; }

public class PlayerInventory
{
    public ItemContainer containerMain = new(24), containerBelt = new(6), containerWear = new(7);
}

/// <summary>Unlocked blueprints live in the player's PersistantPlayerInfo.</summary>
public class PlayerBlueprints
{
    readonly BasePlayer _player;
    public PlayerBlueprints(BasePlayer player) { _player = player; }
    public bool IsUnlocked(ItemDefinition def) => _player.PersistantPlayerInfo.unlockedItems.Contains(def.itemid);
    public void Unlock(ItemDefinition def) { if (!IsUnlocked(def)) _player.PersistantPlayerInfo.unlockedItems.Add(def.itemid); }
}

public class ItemBlueprint { public bool userCraftable = true; }

public class ItemDefinition
{
    public int itemid;
    public string shortname;
    public int stackable;
    public ItemBlueprint Blueprint;
}

public class ItemContainer
{
    public List<Item> itemList = new();
    public int capacity;
    public ItemContainer(int capacity) { this.capacity = capacity; }
    public void Clear() { foreach (var i in itemList.ToList()) i.Remove(); }
}

public class Item
{
    public ItemDefinition info;
    public int amount;
    public ulong skin;
    public ItemContainer parent;

    /// <summary>
    /// Always null here; in the game weapons and tools return their held entity.
    /// </summary>
    public BaseEntity GetHeldEntity() => null;
    public void MarkDirty() { }
    /// <summary>
    /// The delay is ignored and the item leaves its container at once; the game queues the removal
    /// instead.
    /// </summary>
    public void Remove(float delay = 0f) { parent?.itemList.Remove(this); parent = null; }

    /// <summary>Stacks onto the same shortname up to the stack size, else takes a free slot, else fails.</summary>
    public bool MoveToContainer(ItemContainer container, int slot = -1, bool allowStack = true, bool ignoreStackLimit = false, BasePlayer sourcePlayer = null, bool allowSwap = true)
    {
        // slot, ignoreStackLimit, sourcePlayer and allowSwap are ignored here, while the game
        // honours a chosen slot.
        if (allowStack)
            foreach (var other in container.itemList.Where(i => i.info == info && i.amount < info.stackable))
            {
                int moved = Math.Min(amount, info.stackable - other.amount);
                other.amount += moved;
                amount -= moved;
                if (amount == 0) { Remove(); return true; }
            }
        if (container.itemList.Count >= container.capacity) return false;
        Remove();
        container.itemList.Add(this);
        parent = container;
        return true;
    }

    public void Drop(Vector3 position, Vector3 velocity)
    {
        // No world item is spawned here; the item is removed and the drop printed. The game
        // creates a dropped item entity moving with the velocity.
        Remove();
        StandIn.Server.Print($"[drop] {info.shortname} x{amount} at {position}");
    }
}

public static class ItemManager
{
    /// <summary>
    /// Only the fixed table from StandIn.Server.ItemTable exists here, so any other shortname finds
    /// no definition.
    /// </summary>
    static readonly List<ItemDefinition> _defs = StandIn.Server.ItemTable();
    public static List<ItemDefinition> GetItemDefinitions() => _defs;
    public static ItemDefinition FindItemDefinition(string shortname) => _defs.FirstOrDefault(d => d.shortname == shortname);

    public static Item CreateByName(string shortname, int amount = 1, ulong skin = 0)
    {
        var def = FindItemDefinition(shortname);
        return def == null ? null : new Item { info = def, amount = amount, skin = skin };
    }
}

public class RelationshipManager
{
    public class PlayerTeam
    {
        public List<ulong> members = new();
    }

    public static RelationshipManager ServerInstance { get; } = new();
    public PlayerTeam FindPlayersTeam(ulong id) => StandIn.Server.AllPlayers().FirstOrDefault(p => p.userID == id)?.Team;
}

public class GameManager
{
    public static GameManager server { get; } = new();

    /// <summary>Picks the entity's type from the prefab's file name.</summary>
    public BaseEntity CreateEntity(string prefab, Vector3 position = default, Quaternion rotation = default, bool startActive = true)
    {
        // The first substring match in StandIn.Server.EntityFor picks the type, and rotation and
        // startActive are ignored; the game builds the entity from the prefab itself.
        var entity = StandIn.Server.EntityFor(System.IO.Path.GetFileNameWithoutExtension(prefab));
        entity.PrefabName = prefab;
        entity.transform.position = position;
        return entity;
    }
}

namespace ConVar
{
    public class Chat
    {
        public enum ChatChannel { Global = 0, Team = 1, Server = 2, Cards = 3, Local = 4, Clan = 5 }
    }
}

namespace Network
{
    public class Networkable { public NetworkableId ID; }

    public class Connection
    {
        public ulong userid;
        public string username;
        public string kickReason;
    }

    public class Server
    {
        /// <summary>
        /// Only the reason is recorded; StandIn.Server.Connect reads it and refuses the join, while
        /// the game disconnects the client.
        /// </summary>
        public void Kick(Connection connection, string reason, bool notify = false) => connection.kickReason = reason;
    }

    public static class Net
    {
        public static Server sv { get; } = new();
    }
}

namespace Rust
{
    public enum DamageType { Generic, Hunger, Thirst, Cold, Drowned, Heat, Bleeding, Poison, Suicide, Bullet, Slash, BluntTrauma, Fall, Radiation, Bite, Stab, Explosion, Decay, Arrow }

    public class DamageTypeList
    {
        public float[] types = new float[Enum.GetValues(typeof(DamageType)).Length];
        public void Set(DamageType type, float amount) => types[(int)type] = amount;
        public bool Has(DamageType type) => types[(int)type] > 0;
        public float Total() => types.Sum();
    }
}

namespace ProtoBuf
{
    public class PersistantPlayer
    {
        public List<int> unlockedItems = new();
    }
}

namespace Facepunch
{
    /// <summary>Present so the plugins' `using Facepunch;` resolves; nothing of it is called.</summary>
    public static class Pool { }
}
