/*
 * Turns consuming a pouch item into a server-decided open sent over two Jotunn RPCs. The Harmony
 * prefix cancels the vanilla consume, records one pending open on the client and sends a request
 * with a rising sequence number. On the host the request is handled directly. The server checks
 * that the sender owns the named character, throttles each sender, rolls loot from the current
 * snapshot and replies. Complete matches the reply to the pending open, rechecks player and item,
 * removes one pouch and hands the rewards to CharacterDropPatch.Deliver. InitializeNetwork must
 * run first. Update must be called regularly to expire opens and prune sender state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RenneNex.Models;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenneNex.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool))]
public static class PlayerConsumePatch {
    /// <summary>
    /// Only Approved carries reward entries; ReadResponse rejects entries or Fallback on any other
    /// status.
    /// </summary>
    internal enum OpenStatus { Approved, Unavailable, InvalidLoot, Busy }
    internal enum RequestDecision { Accepted, Duplicate, Busy }
    internal sealed class RequestState {
        long lastSequence;
        double nextAllowed;
        internal RequestDecision Accept(long sequence, double now) {
            // A sequence must be strictly greater than the last one seen from this sender. A
            // repeat or older number is a Duplicate and gets no reply.
            if(sequence < 1 || sequence <= lastSequence) return RequestDecision.Duplicate;
            // The sequence is recorded even when the request is throttled, so a Busy request
            // cannot be replayed later.
            lastSequence = sequence;
            if(now < nextAllowed) return RequestDecision.Busy;
            // Example: a request accepted at 10.00 s sets nextAllowed to 10.10 s, so a request at
            // 10.05 s gets Busy.
            nextAllowed = now + MinimumRequestInterval;
            return RequestDecision.Accepted;
        }
    }
    const int Protocol = 1;
    /// <summary>
    /// RequestTimeout is how long, in seconds, the client waits for a reply. MinimumRequestInterval
    /// is the server-side spacing between accepted requests from one sender.
    /// </summary>
    const float RequestTimeout = 15f, MinimumRequestInterval = .1f;
    static CustomRPC requestRpc, responseRpc;
    /// <summary>
    /// Keyed by sender UID; Update drops entries whose peer has disconnected.
    /// </summary>
    static readonly Dictionary<long, RequestState> Requests = new Dictionary<long, RequestState>();
    static bool active;
    static long nextSequence;
    /// <summary>
    /// At most one open can be in flight on this client, and Prefix refuses new opens while this is
    /// set.
    /// </summary>
    static PendingOpen pending;
    internal sealed class OpenRequest { internal string Id; internal long Sequence; internal ZDOID PlayerId; internal string Pouch; }
    internal sealed class OpenResponse { internal OpenRequest Request; internal OpenStatus Status; internal bool Fallback; internal List<CharacterDropPatch.GrantEntry> Entries=new List<CharacterDropPatch.GrantEntry>(); }
    sealed class PendingOpen { internal OpenRequest Request; internal Player Player; internal Inventory Inventory; internal ItemDrop.ItemData Item; internal float Deadline; }

    internal static void InitializeNetwork(){
        // The request RPC has only a server-side handler and the response RPC only a client-side
        // one; the other side gets Ignore.
        requestRpc=NetworkManager.Instance.AddRPC("PouchOpenRequestV1",ReceiveRequest,Ignore);
        responseRpc=NetworkManager.Instance.AddRPC("PouchOpenResponseV1",Ignore,ReceiveResponse);
        active=true;
    }

    [HarmonyPriority(Priority.High)]
    static bool Prefix(Player __instance, Inventory __0, ItemDrop.ItemData __1, ref bool __result) {
        string pouch = __1?.m_dropPrefab ? __1.m_dropPrefab.name : null;
        if(pouch == null || Plugin.Instance?.Pouches == null || !Plugin.Instance.Pouches.IsPouch(pouch)) return true;
        // Set before any check so every early exit reports that nothing was consumed; only a
        // synchronous host Complete can make it true.
        __result = false;
        try {
            if(!active || !ZNet.instance || !__instance || __instance != Player.m_localPlayer || !__instance.IsOwner() || __instance.IsDead() || __instance.GetZDOID()==ZDOID.None || __0 != __instance.GetInventory() || !__0.ContainsItem(__1) || __1.m_stack < 1) return false;
            if(pending!=null) { Show(__instance,"A pouch is already being opened."); return false; }
            if(Plugin.Instance.LootConfig==null || !Plugin.Instance.LootConfig.TryGetSnapshot(out _) || (!ZNet.instance.IsServer() && !Plugin.Instance.LootConfig.IsServerSynchronized)) { Show(__instance,"Server loot tables are not ready. Your pouch was kept."); return false; }
            // The checked increment throws on overflow. The catch below then clears pending.
            var request=new OpenRequest { Id=Guid.NewGuid().ToString("N"), Sequence=checked(++nextSequence), PlayerId=__instance.GetZDOID(), Pouch=pouch };
            pending=new PendingOpen { Request=request, Player=__instance, Inventory=__0, Item=__1, Deadline=Time.realtimeSinceStartup+RequestTimeout };
            // On the host the result is known at once. A null result (unowned character or
            // duplicate) leaves pending set until Update expires it.
            if(ZNet.instance.IsServer()) { var local=HandleRequest(ZNet.GetUID(),request); if(local!=null) __result=Complete(local); }
            else {
                var server=ZNet.instance.GetServerPeer();
                if(server==null) throw new InvalidOperationException("Server connection is unavailable.");
                requestRpc.SendPackage(server.m_uid,WriteRequest(request));
            }
        } catch(Exception e){ pending=null; Plugin.Instance?.LogLootError("Pouch opening failed",e); if(__instance) Show(__instance,"Pouch opening failed. Check the mod log."); }
        return false;
    }

    static IEnumerator ReceiveRequest(long sender, ZPackage package) {
        if(!active || !ZNet.instance || !ZNet.instance.IsServer()) yield break;
        // A null response sends nothing, so the client waits until its deadline.
        try { var response=HandleRequest(sender,ReadRequest(package)); if(response!=null) responseRpc.SendPackage(sender,WriteResponse(response)); }
        catch(Exception e){ Plugin.Instance?.LogLootError("Rejected pouch request",e); }
    }

    static bool OwnsCharacter(long sender, ZDOID character) {
        // The host's own UID has no peer entry, so the local player is checked instead.
        if(sender==ZNet.GetUID()) return Player.m_localPlayer && Player.m_localPlayer.IsOwner() && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetZDOID()==character;
        var peer=ZNet.instance.GetPeer(sender); var zdo=ZDOMan.instance?.GetZDO(character);
        // For a remote sender, the peer's character must be the claimed one, and that ZDO must
        // have a nonzero playerID and not be flagged dead.
        return peer!=null && peer.m_characterID==character && zdo!=null && zdo.GetLong("playerID")!=0 && !zdo.GetBool("dead",false);
    }

    static OpenResponse HandleRequest(long sender,OpenRequest request) {
        // Unowned requests are dropped before any RequestState is created for the sender.
        if(!OwnsCharacter(sender,request.PlayerId)) return null;
        if(!Requests.TryGetValue(sender,out var state)) Requests.Add(sender,state=new RequestState());
        var decision=state.Accept(request.Sequence,Time.realtimeSinceStartup); if(decision==RequestDecision.Duplicate) return null;
        var response=new OpenResponse { Request=request, Status=OpenStatus.Unavailable };
        if(decision==RequestDecision.Busy){ response.Status=OpenStatus.Busy; return response; }
        // The response stays Unavailable when the pouch is unknown, no snapshot exists, or the
        // snapshot has no table for it.
        if(Plugin.Instance?.Pouches==null || !Plugin.Instance.Pouches.IsPouch(request.Pouch) || Plugin.Instance.LootConfig==null || !Plugin.Instance.LootConfig.TryGetSnapshot(out var loot) || !loot.PouchLoot.TryGetValue(request.Pouch,out var table)) return response;
        // Random.Range with ints excludes its upper bound, so max+1 makes MaxAmount reachable; min
        // 2 and max 4 yield 2, 3 or 4.
        try { response.Entries=RollLoot(table,GetStackSize,() => UnityEngine.Random.value,(min,max) => UnityEngine.Random.Range(min,max+1)); response.Fallback=Plugin.Instance.DropOnGroundIfInventoryFull.Value; response.Status=OpenStatus.Approved; }
        catch(Exception e){ response.Status=OpenStatus.InvalidLoot; Plugin.Instance.LogLootError($"Invalid loot for pouch '{request.Pouch}'",e); }
        return response;
    }

    /// <summary>
    /// Only replies from the current server peer are accepted; a sender of 0 or a missing server
    /// peer is ignored.
    /// </summary>
    static IEnumerator ReceiveResponse(long sender,ZPackage package){ if(!active || !ZNet.instance || ZNet.instance.IsServer() || sender==0 || sender!=(ZNet.instance.GetServerPeer()?.m_uid??0)) yield break; try{Complete(ReadResponse(package));}catch(Exception e){Plugin.Instance?.LogLootError("Rejected pouch response",e);} }

    static bool Complete(OpenResponse response) {
        // A reply for another request is ignored and leaves the current pending open in place.
        var request=pending; if(request==null || !Matches(request.Request,response.Request)) return false;
        // Pending is cleared before the remaining checks, so any rejection from here on ends this
        // open. Replies arriving at or after the deadline are discarded.
        pending=null; var player=request.Player; if(!player || player!=Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.GetZDOID()!=response.Request.PlayerId || Time.realtimeSinceStartup>=request.Deadline) return false;
        if(response.Status!=OpenStatus.Approved) { Show(player,response.Status==OpenStatus.Busy?"Please wait briefly before opening another pouch.":"This pouch's server loot table is unavailable or invalid. Your pouch was kept."); return false; }
        // While the reply was in transit the item may have been moved, used up or swapped, so it
        // is checked again.
        if(request.Inventory!=player.GetInventory() || !request.Inventory.ContainsItem(request.Item) || request.Item.m_stack < 1 || !request.Item.m_dropPrefab || request.Item.m_dropPrefab.name!=response.Request.Pouch) { Show(player,"The pouch moved out of your inventory. Nothing was consumed."); return false; }
        string openMessage;
        // The client resolves each reward prefab locally before consuming anything, so it never
        // removes a pouch whose rewards it cannot spawn.
        try { ValidateGrant(response.Entries,GetStackSize); }
        catch(Exception e){ Plugin.Instance?.LogLootError("Pouch rewards unavailable locally",e); Show(player,"A reward item is unavailable. Your pouch was kept. Check the mod log."); return false; }
        if(Plugin.Instance?.Pouches==null || !Plugin.Instance.Pouches.TryGetOpenMessage(response.Request.Pouch,out openMessage)) { Show(player,"The pouch definition is unavailable. Your pouch was kept."); return false; }
        // The pouch is removed only after every check passes. If removal fails, nothing is
        // delivered.
        if(!request.Inventory.RemoveOneItem(request.Item)) return false;
        openMessage=FormatSummary(CharacterDropPatch.Deliver(player,response.Entries,response.Fallback,false),openMessage,Plugin.Instance.ShowLootNotification.Value);
        player.Message(MessageHud.MessageType.Center,openMessage,0,null); return true;
    }

    /// <summary>
    /// All four identity fields must agree; a null on either side never matches.
    /// </summary>
    internal static bool Matches(OpenRequest a,OpenRequest b)=>a!=null && b!=null && a.Id==b.Id && a.Sequence==b.Sequence && a.PlayerId==b.PlayerId && a.Pouch==b.Pouch;

    static int GetStackSize(string name){
        var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(name):null;
        var drop=prefab?prefab.GetComponent<ItemDrop>():null;
        if(!drop || !prefab.GetComponent<ZNetView>() || drop.m_itemData?.m_shared==null) throw new InvalidOperationException($"Reward prefab '{name}' is unavailable or is not a networked item.");
        // The minimum of 1 keeps the stack count in ValidateGrant from dividing by zero.
        return Math.Max(1,drop.m_itemData.m_shared.m_maxStackSize);
    }

    internal static List<CharacterDropPatch.GrantEntry> RollLoot(IReadOnlyList<LootEntryDto> table,Func<string,int> stackSize,Func<double> sample,Func<int,int,int> amount){
        if(table==null || table.Count>CharacterDropPatch.MaxStacksPerGrant) throw new InvalidOperationException("Invalid pouch table.");
        var worst=new List<CharacterDropPatch.GrantEntry>();
        // A worst-case grant is built with every entry at MaxAmount. Limits are therefore enforced
        // no matter how the rolls turn out.
        foreach(var entry in table){ if(entry==null || float.IsNaN(entry.Chance) || float.IsInfinity(entry.Chance) || entry.Chance<0 || entry.Chance>1 || entry.MinAmount<1 || entry.MaxAmount<entry.MinAmount) throw new InvalidOperationException("Invalid pouch loot entry."); worst.Add(new CharacterDropPatch.GrantEntry { Prefab=entry.ItemPrefab,Amount=entry.MaxAmount }); }
        ValidateGrant(worst,stackSize);
        var result=new List<CharacterDropPatch.GrantEntry>();
        // The sample and amount sources are passed in. The amount they return must stay within the
        // entry's range or the whole roll fails.
        foreach(var entry in table){ if(!CharacterDropPatch.SuccessfulRoll(entry.Chance,sample())) continue; int value=amount(entry.MinAmount,entry.MaxAmount); if(value<entry.MinAmount || value>entry.MaxAmount) throw new InvalidOperationException("Invalid random amount."); result.Add(new CharacterDropPatch.GrantEntry { Prefab=entry.ItemPrefab,Amount=value }); }
        return result;
    }

    internal static void ValidateGrant(IReadOnlyList<CharacterDropPatch.GrantEntry> entries,Func<string,int> stackSize=null){
        if(entries==null || entries.Count>CharacterDropPatch.MaxStacksPerGrant) throw new InvalidOperationException("Too many reward entries.");
        long count=0,stacks=0;
        // Stacks are counted with ceiling division; 130 items with a stack size of 50 give
        // (130+49)/50 = 3 stacks. Without stackSize, as in ReadResponse, only names, amounts and
        // the item total are checked.
        foreach(var entry in entries){ if(entry==null || !ValidPrefab(entry.Prefab) || entry.Amount<1) throw new InvalidOperationException("Invalid reward entry."); count+=entry.Amount; if(count>CharacterDropPatch.MaxItemsPerGrant) throw new InvalidOperationException("Pouch exceeds 10,000 items."); if(stackSize!=null){int stack=stackSize(entry.Prefab); if(stack<1) throw new InvalidOperationException("Invalid stack size."); stacks+=((long)entry.Amount+stack-1)/stack; if(stacks>CharacterDropPatch.MaxStacksPerGrant) throw new InvalidOperationException("Pouch exceeds 256 stacks.");}}
    }

    internal static string FormatSummary(IReadOnlyList<CharacterDropPatch.DeliveryResult> results,string openMessage=null,bool showDepositNotifications=true)
    {
        string opening=openMessage??(results.Count==0?"Pouch opened.":"Pouch opened!");
        // The default opening is joined to its details by a space, a custom open message by a
        // newline.
        if(results.Count==0) return LimitSummary(opening,"No rewards this time.",openMessage==null?" ":"\n");
        var lines=new List<string>();
        // Amounts are summed per item name. With deposit notices off, a name with nothing dropped
        // or undelivered produces no line.
        foreach(var group in results.GroupBy(result=>result.Name))
        {
            int inventory=group.Sum(result=>result.Received),feet=group.Sum(result=>result.Dropped),undelivered=group.Sum(result=>result.Undelivered);
            var parts=new List<string>();
            if(showDepositNotifications) parts.Add($"{inventory} gained");
            if(feet>0) parts.Add($"{feet} at your feet");
            if(undelivered>0) parts.Add($"{undelivered} not collected");
            if(parts.Count>0) lines.Add($"{group.Key}: {string.Join(", ",parts)}");
        }
        // If no lines remain, the separator is empty and only the opening is returned.
        return LimitSummary(opening,string.Join("; ",lines),lines.Count==0?"":"\n");
    }

    static string LimitSummary(string opening,string details,string separator="\n")
    {
        string text=opening+separator+details;
        // Text over 400 characters is written in full to the log, and the message is cut to 340
        // characters plus a pointer to the log.
        if(text.Length <= 400) return text;
        Plugin.Instance?.LogPouchSummary(text);
        return text.Substring(0,340)+"...; full reward summary in the mod log.";
    }

    /// <summary>
    /// Allows 1 to 128 characters: ASCII letters, digits, underscore, dot and hyphen.
    /// </summary>
    static bool ValidPrefab(string name)=>!string.IsNullOrEmpty(name) && name.Length<=128 && name.All(c=>(c>='A' && c<='Z')||(c>='a' && c<='z')||(c>='0' && c<='9')||c=='_'||c=='.'||c=='-');
    /// <summary>
    /// Requests and responses share this field order, which ReadEnvelope reads back in the same
    /// sequence.
    /// </summary>
    static void WriteEnvelope(ZPackage package,OpenRequest request){package.Write(Protocol);package.Write(request.Id);package.Write(request.Sequence);package.Write(request.PlayerId);package.Write(request.Pouch);}
    /// <summary>
    /// The size cap of 65536 bytes is checked before any field is read. The Id must parse as a
    /// 32-digit "N" GUID, and the sequence must be at least 1.
    /// </summary>
    static OpenRequest ReadEnvelope(ZPackage package){if(package==null || package.Size()>65536 || package.ReadInt()!=Protocol) throw new InvalidOperationException("Invalid pouch protocol.");var request=new OpenRequest{Id=package.ReadString(),Sequence=package.ReadLong(),PlayerId=package.ReadZDOID(),Pouch=package.ReadString()}; if(!Guid.TryParseExact(request.Id,"N",out _) || request.Sequence<1 || request.PlayerId==ZDOID.None || !ValidPrefab(request.Pouch)) throw new InvalidOperationException("Invalid pouch request identity."); return request;}
    internal static ZPackage WriteRequest(OpenRequest request){var package=new ZPackage();WriteEnvelope(package,request);package.SetPos(0);return package;}
    /// <summary>
    /// A request must use up the whole package; trailing bytes are rejected.
    /// </summary>
    internal static OpenRequest ReadRequest(ZPackage package){var request=ReadEnvelope(package);if(package.GetPos()!=package.Size()) throw new InvalidOperationException("Trailing pouch request data.");return request;}
    internal static ZPackage WriteResponse(OpenResponse response){var package=new ZPackage();WriteEnvelope(package,response.Request);package.Write((int)response.Status);package.Write(response.Fallback);package.Write(response.Entries.Count);foreach(var entry in response.Entries){package.Write(entry.Prefab);package.Write(entry.Amount);}package.SetPos(0);return package;}
    /// <summary>
    /// The status must be a defined value and the count at most MaxStacksPerGrant before any
    /// entries are read. Non-approved replies must carry no entries and no fallback.
    /// </summary>
    internal static OpenResponse ReadResponse(ZPackage package){var response=new OpenResponse{Request=ReadEnvelope(package),Status=(OpenStatus)package.ReadInt(),Fallback=package.ReadBool()};int count=package.ReadInt();if(!Enum.IsDefined(typeof(OpenStatus),response.Status) || count<0 || count>CharacterDropPatch.MaxStacksPerGrant || (response.Status!=OpenStatus.Approved && (count!=0||response.Fallback)))throw new InvalidOperationException("Invalid pouch response status or entry count.");for(int i=0;i<count;i++)response.Entries.Add(new CharacterDropPatch.GrantEntry{Prefab=package.ReadString(),Amount=package.ReadInt()});ValidateGrant(response.Entries);if(package.GetPos()!=package.Size())throw new InvalidOperationException("Trailing pouch response data.");return response;}
    static void Show(Player player,string text)=>player.Message(MessageHud.MessageType.Center,text,0,null);
    static IEnumerator Ignore(long sender,ZPackage package){ yield break; }
    /// <summary>
    /// A pending open is canceled on timeout, player change, death or lost network, and the message
    /// is shown only if that player is still the local one. On the server, senders other than the
    /// host whose peer is gone are removed; the keys are copied to an array first because removal
    /// happens inside the loop.
    /// </summary>
    internal static void Update(){ if(!active) return; var request=pending; if(request!=null && (Time.realtimeSinceStartup>=request.Deadline || !request.Player || request.Player!=Player.m_localPlayer || request.Player.IsDead() || !ZNet.instance)){pending=null; if(request.Player && request.Player==Player.m_localPlayer) Show(request.Player,"Pouch opening canceled or timed out. Your pouch was kept.");} if(!ZNet.instance || !ZNet.instance.IsServer()) return; foreach(var sender in Requests.Keys.Where(sender=>sender!=ZNet.GetUID() && ZNet.instance.GetPeer(sender)==null).ToArray()) Requests.Remove(sender); }
    internal static void Clear(){pending=null;Requests.Clear();}
    /// <summary>
    /// With active false, Prefix still blocks pouch consumption and only returns false, and both
    /// receive handlers exit at once.
    /// </summary>
    internal static void Shutdown(){active=false;Clear();requestRpc=null;responseRpc=null;}
}
