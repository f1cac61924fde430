using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllfathersEye.Naming
{
  //  Persistence for assigned names, kept on the creature's ZDO.
  //
  //  Writes claim ZDO ownership before setting keys.  A creature owned by
  //  another player is left as it is.
  public static class NameStore
  {
    public const string ViewerKey = "AllfathersEye_Viewer";
    //  Which channel a stem was taken from, stored as text.
    public const string ChannelKey = "AllfathersEye_Channel";

    //  What the creature was bound to when its name went on.
    //
    //  Ticks, from ZNet.GetTime, which is the clock the server and every client
    //  share.  Not the system date, so a host whose clock is wrong changes nothing.
    //  0 means nothing has been bound.
    public const string BoundKey = "AllfathersEye_Bound";

    public static readonly int ViewerHash = ViewerKey.GetStableHashCode();
    public static readonly int ChannelHash = ChannelKey.GetStableHashCode();
    public static readonly int BoundHash = BoundKey.GetStableHashCode();

    //  viewer (any case) -> creature id.
    private static readonly Dictionary<string, ZDOID> Index =
      new Dictionary<string, ZDOID>(StringComparer.OrdinalIgnoreCase);

    private static readonly List<Character> ScratchAll = new List<Character>(256);
    private static readonly List<string> ScratchViewers = new List<string>(32);
    public struct HeldCreature
    {
      public ZDOID Id;
      public string Token;
      public string Channel;
      public DateTime LastSeenUtc;
    }

    //  What each viewer holds, as this client last saw it.
    //
    //  Outlives the index for a while, so the stem can still be recalled
    //  once the creature is out of the loaded world.
    private static readonly Dictionary<string, HeldCreature> Memory =
      new Dictionary<string, HeldCreature>(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan MemoryLifetime = TimeSpan.FromMinutes(10.0);

    //  Cached per prefab hash.
    private static readonly Dictionary<int, string> PrefabNames = new Dictionary<int, string>(128);

    public static int TrackedCount
    {
      get { return Index.Count; }
    }

    public static string GetViewer(Character character)
    {
      ZDO zdo = GetZdo(character);
      return zdo == null ? "" : zdo.GetString(ViewerHash, "");
    }

    //  Which channel a stem was taken from - "" when none was recorded.
    public static string GetChannel(Character character)
    {
      ZDO zdo = GetZdo(character);
      return zdo == null ? "" : zdo.GetString(ChannelHash, "");
    }

    private static ZDO GetZdo(Character character)
    {
      if (character == null)
      {
        return null;
      }
      ZNetView view = character.m_nview;
      return view == null || !view.IsValid() ? null : view.GetZDO();
    }

    public static bool CanWrite(ZNetView view)
    {
      if (view == null || !view.IsValid())
      {
        return false;
      }
      // An unowned ZDO counts as writable, since it can be claimed first.
      return view.IsOwner() || !view.HasOwner();
    }

    //  Returns false, with the reason, if the tag cannot be written.
    public static bool TryAssign(Character character, string viewer, string channel,
                                 out string failureReason)
    {
      failureReason = null;
      if (character == null)
      {
        failureReason = "creature is gone";
        return false;
      }

      ZNetView view = character.m_nview;
      if (view == null || !view.IsValid())
      {
        failureReason = "no valid ZNetView";
        return false;
      }
      if (!view.IsOwner())
      {
        if (!CanWrite(view))
        {
          failureReason = "owned by another player";
          return false;
        }
        // Reached only when nobody owns the ZDO, and ownership is checked again because the claim
        // may not take.
        view.ClaimOwnership();
        if (!view.IsOwner())
        {
          failureReason = "could not claim ownership";
          return false;
        }
      }

      ZDO zdo = view.GetZDO();
      if (zdo == null)
      {
        failureReason = "no ZDO";
        return false;
      }

      zdo.Set(ViewerHash, viewer);
      // A null channel is stored as "".
      zdo.Set(ChannelHash, channel ?? "");
      zdo.Set(BoundHash, BindingNow());
      //  Tracked at once rather than on the next rebuild.
      Index[viewer] = zdo.m_uid;
      Remember(viewer, character, zdo);
      return true;
    }

    //  What the creature was bound to, 0 when nothing has been bound.
    public static long GetBound(Character character)
    {
      ZDO zdo = GetZdo(character);
      return zdo == null ? 0 : zdo.GetLong(BoundHash, 0);
    }

    public static long BindingNow()
    {
      ZNet net = ZNet.instance;
      // 0 when there is no ZNet, which is the same value that means nothing is bound.
      return net == null ? 0 : net.GetTime().Ticks;
    }

    //  Removes tag from character. Returns false if it had none, could not claim
    //  ownership, or was owned by another player.
    public static bool TryClear(Character character)
    {
      // Also forgets what this client remembers of the viewer.
      return TryClear(character, true);
    }

    //  forget:false keeps what this client remembers of the viewer, for callers
    //  that are about to put another name on this same creature.
    public static bool TryClear(Character character, bool forget)
    {
      if (character == null)
      {
        return false;
      }
      ZNetView view = character.m_nview;
      if (view == null || !view.IsValid())
      {
        return false;
      }
      ZDO zdo = view.GetZDO();
      if (zdo == null)
      {
        return false;
      }

      string viewer = zdo.GetString(ViewerHash, "");
      // Checked before any ownership claim, so an untagged creature is never taken over.
      if (viewer.Length == 0)
      {
        return false;
      }
      if (!view.IsOwner())
      {
        if (!CanWrite(view))
        {
          return false;
        }
        view.ClaimOwnership();
        if (!view.IsOwner())
        {
          return false;
        }
      }

      zdo.Set(ViewerHash, "");
      zdo.Set(ChannelHash, "");
      // 0L picks the long overload of Set, which is what GetLong reads back.
      zdo.Set(BoundHash, 0L);
      Index.Remove(viewer);
      if (forget)
      {
        Memory.Remove(viewer);
      }
      return true;
    }

    public static Character FindHolder(string viewer)
    {
      if (string.IsNullOrEmpty(viewer))
      {
        return null;
      }
      List<Character> all = Character.GetAllCharacters();
      for (int i = 0; i < all.Count; i++)
      {
        Character character = all[i];
        // Dead creatures are skipped, and the first match in GetAllCharacters order is returned.
        if (character == null || character.IsDead())
        {
          continue;
        }
        string tagged = GetViewer(character);
        if (tagged.Length > 0 && string.Equals(tagged, viewer, StringComparison.OrdinalIgnoreCase))
        {
          return character;
        }
      }
      return null;
    }

    public static void FindHolders(string viewer, List<Character> into)
    {
      into.Clear();
      if (string.IsNullOrEmpty(viewer))
      {
        return;
      }
      List<Character> all = Character.GetAllCharacters();
      for (int i = 0; i < all.Count; i++)
      {
        Character character = all[i];
        if (character == null || character.IsDead())
        {
          continue;
        }
        string tagged = GetViewer(character);
        if (tagged.Length > 0 && string.Equals(tagged, viewer, StringComparison.OrdinalIgnoreCase))
        {
          into.Add(character);
        }
      }
    }

    //  A stable order for creature ids.
    public static int CompareStable(ZDOID a, ZDOID b)
    {
      return ZdoIdentity.Compare(a, b);
    }

    //  Not authoritative: index can go stale between rebuilds.
    public static bool IsProbablyTaken(string viewer)
    {
      // Case is ignored, as everywhere the index is keyed.
      return !string.IsNullOrEmpty(viewer) && Index.ContainsKey(viewer);
    }

    public static void RebuildIndex()
    {
      // Only live, loaded creatures go back into the index, so a viewer whose creature is out of
      // range drops out of it. Memory still keeps that viewer for up to ten minutes.
      Index.Clear();
      ScratchAll.Clear();
      ScratchAll.AddRange(Character.GetAllCharacters());
      for (int i = 0; i < ScratchAll.Count; i++)
      {
        Character character = ScratchAll[i];
        if (character == null || character.IsDead())
        {
          continue;
        }
        ZDO zdo = GetZdo(character);
        if (zdo == null)
        {
          continue;
        }
        string viewer = zdo.GetString(ViewerHash, "");
        if (viewer.Length > 0)
        {
          Index[viewer] = zdo.m_uid;
          Remember(viewer, character, zdo);
        }
      }
      ScratchAll.Clear();
      // Runs after the live creatures have been refreshed, so only entries not seen in the last
      // ten minutes are removed.
      PruneMemory();
    }

    //  Resolved through a cache, per prefab hash.
    public static string GetPrefabName(Character character, ZDO zdo)
    {
      if (character == null)
      {
        return "";
      }
      if (zdo != null)
      {
        // Cached by the ZDO's prefab hash, while without a ZDO the name is looked up every time.
        // Only Reset empties the cache.
        int hash = zdo.GetPrefab();
        string cached;
        if (PrefabNames.TryGetValue(hash, out cached))
        {
          return cached;
        }
        string fresh = Utils.GetPrefabName(character.gameObject);
        PrefabNames[hash] = fresh;
        return fresh;
      }
      return Utils.GetPrefabName(character.gameObject);
    }

    public static int ClearAll(out int refused)
    {
      refused = 0;
      int cleared = 0;
      ScratchAll.Clear();
      ScratchAll.AddRange(Character.GetAllCharacters());
      for (int i = 0; i < ScratchAll.Count; i++)
      {
        Character character = ScratchAll[i];
        if (character == null || GetViewer(character).Length == 0)
        {
          continue;
        }
        if (TryClear(character))
        {
          cleared++;
        }
        else
        {
          // Counts tagged creatures whose tag stayed, for example because another player owns
          // them.
          refused++;
        }
      }
      ScratchAll.Clear();
      //  Nothing remembered survives a clear of everything.
      Memory.Clear();
      // Refused creatures still carry their tag, so the rebuild puts them back in the index.
      RebuildIndex();
      return cleared;
    }

    public static void Forget(string viewer)
    {
      if (string.IsNullOrEmpty(viewer))
      {
        return;
      }
      Index.Remove(viewer);
      Memory.Remove(viewer);
    }

    //  For a targeted clear: the viewer is only forgotten if the cleared
    //  creature is still the one this client was holding.
    public static void ForgetIfHolder(string viewer, ZDOID id)
    {
      if (string.IsNullOrEmpty(viewer))
      {
        return;
      }
      HeldCreature held;
      // Removed only when the cleared creature is the remembered one, so a viewer who has moved on
      // to another creature is kept.
      if (Memory.TryGetValue(viewer, out held) && held.Id == id)
      {
        Memory.Remove(viewer);
      }
      ZDOID indexed;
      if (Index.TryGetValue(viewer, out indexed) && indexed == id)
      {
        Index.Remove(viewer);
      }
    }

    //  What this viewer holds, also when the creature is out of the loaded
    //  world. inRange says whether the index still has it.
    public static bool TryRecall(string viewer, out string token, out bool inRange)
    {
      token = "";
      inRange = false;
      if (string.IsNullOrEmpty(viewer))
      {
        return false;
      }
      HeldCreature held;
      if (!Memory.TryGetValue(viewer, out held))
      {
        return false;
      }
      ZDOID indexed;
      // True only when the index points at the same creature that Memory holds. A viewer indexed
      // on another creature counts as out of range.
      inRange = Index.TryGetValue(viewer, out indexed) && indexed == held.Id;
      //  While in range the index keeps it fresh, so only an out-of-range
      //  entry is ever pruned
      if (!inRange && DateTime.UtcNow - held.LastSeenUtc > MemoryLifetime)
      {
        Memory.Remove(viewer);
        return false;
      }
      token = held.Token;
      return true;
    }

    public static int RememberedCount
    {
      get { return Memory.Count; }
    }

    public struct Remembered
    {
      public string Viewer;
      public ZDOID Id;
      public string Token;
      public string Channel;
    }

    public static void CopyRemembered(List<Remembered> into)
    {
      into.Clear();
      foreach (KeyValuePair<string, HeldCreature> kv in Memory)
      {
        into.Add(new Remembered
        {
          Viewer = kv.Key,
          Id = kv.Value.Id,
          Token = kv.Value.Token,
          Channel = kv.Value.Channel
        });
      }
    }

    private static void Remember(string viewer, Character character, ZDO zdo)
    {
      Memory[viewer] = new HeldCreature
      {
        Id = zdo.m_uid,
        Token = NameAssigner.NameToken(character),
        Channel = zdo.GetString(ChannelHash, ""),
        LastSeenUtc = DateTime.UtcNow
      };
    }

    //  How many remembered creatures came from a channel; all of them when none is given.
    public static int CountSouls(string channel)
    {
      if (string.IsNullOrEmpty(channel))
      {
        return Memory.Count;
      }
      int count = 0;
      foreach (KeyValuePair<string, HeldCreature> kv in Memory)
      {
        // The stored channel text is compared ignoring case, without being normalized.
        if (string.Equals(kv.Value.Channel, channel, StringComparison.OrdinalIgnoreCase))
        {
          count++;
        }
      }
      return count;
    }

    private static void PruneMemory()
    {
      if (Memory.Count == 0)
      {
        return;
      }
      DateTime cutoff = DateTime.UtcNow - MemoryLifetime;
      ScratchViewers.Clear();
      // Keys are collected first because Memory cannot be changed while it is being enumerated.
      foreach (KeyValuePair<string, HeldCreature> kv in Memory)
      {
        if (kv.Value.LastSeenUtc < cutoff)
        {
          ScratchViewers.Add(kv.Key);
        }
      }
      for (int i = 0; i < ScratchViewers.Count; i++)
      {
        Memory.Remove(ScratchViewers[i]);
      }
      ScratchViewers.Clear();
    }

    public static void Reset()
    {
      Index.Clear();
      Memory.Clear();
      ScratchAll.Clear();
      PrefabNames.Clear();
    }
  }
}
