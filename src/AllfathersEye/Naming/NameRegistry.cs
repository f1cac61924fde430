using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace AllfathersEye.Naming
{
  //  The host's ledger for channel names.
  //
  //  Clients ask the host before a name goes on.  The host judges
  //  each claim against its book and answers.  When the host stays
  //  silent, the claim is settled locally instead.
  //
  //  The book is rebuilt from the ZDOs themselves,
  //  which is what each creature already carries.
  internal sealed class NameRegistry
  {
    private const string ClaimRpc = "AllfathersEye_Claim1";
    private const string ResultRpc = "AllfathersEye_ClaimResult1";
    private const string ReleaseRpc = "AllfathersEye_ClaimRelease1";
    private const float AnswerTimeoutSeconds = 3.0f;
    private const int MaxPending = 32;
    private const int SilencesBeforeStandDown = 2;
    private const float StandDownSeconds = 60.0f;
    private const float BudgetWindowSeconds = 60.0f;
    private const int BudgetPerWindow = 120;

    private readonly ManualLogSource _log;
    private readonly Dictionary<string, Pending> _pending =
      new Dictionary<string, Pending>(StringComparer.Ordinal);
    private readonly List<string> _expired = new List<string>();
    private readonly ClaimBook _book = new ClaimBook();
    private readonly Dictionary<long, Budget> _budgets = new Dictionary<long, Budget>();

    private ZRoutedRpc _registeredWith;
    private int _sequence;
    private int _silences;
    private float _standDownUntil;
    private bool _restored;

    public NameRegistry(ManualLogSource log)
    {
      _log = log;
    }

    //  Heard when the host's answer comes back.
    //
    //    viewer/identity  which creature
    //    answered         false if the host never did
    //    verdict          what the host decided
    //    previous         what the host handed back with it
    public Action<string, string, bool, ClaimVerdict, string> Settled;

    public bool IsRegistered
    {
      // A new ZRoutedRpc instance, as in a new session, reads as unregistered until
      // EnsureRegistered runs again.
      get { return _registeredWith != null && _registeredWith == ZRoutedRpc.instance; }
    }

    public bool IsUsable
    {
      get
      {
        if (!IsRegistered)
        {
          return false;
        }
        // Once 32 claims are unanswered, no more are asked until some settle or expire.
        if (_pending.Count >= MaxPending)
        {
          return false;
        }
        return Time.unscaledTime >= _standDownUntil;
      }
    }

    public void EnsureRegistered()
    {
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      if (rpc == null)
      {
        _registeredWith = null;
        return;
      }
      if (_registeredWith == rpc)
      {
        return;
      }

      try
      {
        rpc.Register<string, string, string, string, long>(ClaimRpc, OnClaim);
        rpc.Register<string, int, string>(ResultRpc, OnResult);
        rpc.Register<string, string>(ReleaseRpc, OnRelease);
        _registeredWith = rpc;
        // State tied to the previous instance is discarded. The silence count and any stand-down
        // carry over, and only Reset clears them.
        _pending.Clear();
        _budgets.Clear();
        _book.Clear();
        _restored = false;
      }
      catch (Exception ex)
      {
        // Recorded even when registration throws, so it is not attempted again against this same
        // instance, and IsRegistered then reads true.
        _registeredWith = rpc;
        _log.LogError("Could not register the claim RPCs: " + ex.Message);
      }
    }

    public void Reset()
    {
      _registeredWith = null;
      _pending.Clear();
      _budgets.Clear();
      _book.Clear();
      _restored = false;
      _silences = 0;
      _standDownUntil = 0.0f;
    }

    //  Freshens the host's memory that a channel is still in use.
    public void NoteChannelAlive(string channel)
    {
      if (string.IsNullOrEmpty(channel))
      {
        return;
      }
      if (ZNet.instance == null || !ZNet.instance.IsServer())
      {
        return;
      }
      _book.NoteChannelAlive(ColorSpec.NormalizeChannel(channel), Time.unscaledTime);
    }

    //  Asks the host, and hands the answer to Settled when it comes back.
    //
    //  Returns false whenever there is nobody to ask:
    //  the call is not registered,
    //  or the host has gone quiet for long enough that asking it is hopeless,
    //  or too many questions are already outstanding.
    public bool Ask(string viewer, string channel, ZDOID id, long bound)
    {
      if (!IsUsable)
      {
        return false;
      }
      if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(channel))
      {
        return false;
      }
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      if (rpc == null)
      {
        return false;
      }

      string request = _sequence++ + ":" + Guid.NewGuid().ToString("N").Substring(0, 8);
      // Stored before the claim goes out, so an answer that comes back at once still finds its
      // entry. An id looks like "7:3f9a01bc": the counter, then eight hex digits of a fresh GUID.
      _pending[request] = new Pending
      {
        Viewer = viewer,
        Identity = ZdoIdentity.ToStableString(id),
        DeadlineAt = Time.unscaledTime + AnswerTimeoutSeconds
      };

      // Sent to every peer, and OnClaim ignores it everywhere but on the host.
      rpc.InvokeRoutedRPC(ClaimRpc, request, viewer, channel,
                          ZdoIdentity.ToStableString(id), bound);
      return true;
    }

    //  Tells the host about a creature whose claim has changed.
    //
    //  Sent without a request id, so the host records it
    //  but sends no answer back.
    public void NoteMove(string viewer, string channel, ZDOID id, long bound)
    {
      if (!IsRegistered)
      {
        return;
      }
      if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(channel))
      {
        return;
      }
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      if (rpc == null)
      {
        return;
      }

      // Unlike Ask, this goes out even while the host is standing down or too many questions are
      // outstanding.
      rpc.InvokeRoutedRPC(ClaimRpc, "", viewer, channel, ZdoIdentity.ToStableString(id), bound);
    }

    //  Tells the host a creature has been cleared.
    public void ReleaseClaim(string viewer, string channel)
    {
      if (!IsRegistered)
      {
        return;
      }
      if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(channel))
      {
        return;
      }
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      if (rpc == null)
      {
        return;
      }
      rpc.InvokeRoutedRPC(ReleaseRpc, viewer, channel);
    }

    //  Expires answers that are never coming,
    //  so silence from the host becomes a local decision instead of nothing.
    public void Tick()
    {
      if (_pending.Count == 0)
      {
        return;
      }

      float now = Time.unscaledTime;
      _expired.Clear();
      // Expired ids are gathered first because a Dictionary cannot be changed while it is being
      // enumerated.
      foreach (KeyValuePair<string, Pending> kv in _pending)
      {
        if (now >= kv.Value.DeadlineAt)
        {
          _expired.Add(kv.Key);
        }
      }
      for (int i = 0; i < _expired.Count; i++)
      {
        Pending pending = _pending[_expired[i]];
        _pending.Remove(_expired[i]);
        _silences++;
        // Two expiries with no answer between them start a 60 second stand-down. During it
        // IsUsable is false and Ask returns false, and the count restarts, so two more silences
        // afterwards start another.
        if (_silences == SilencesBeforeStandDown)
        {
          _silences = 0;
          _standDownUntil = now + StandDownSeconds;
          _log.LogInfo("The host is not answering claim requests - handing out names locally for now.");
        }
        // An unanswered claim is reported as Granted with an empty previous, which lets the
        // listener settle it locally.
        Announce(pending.Viewer, pending.Identity, false, ClaimVerdict.Granted, "");
      }
      _expired.Clear();
    }

    private void OnResult(long sender, string requestId, int result, string previous)
    {
      try
      {
        Pending pending;
        // Ids that are unknown or already expired are dropped, so an answer arriving after the
        // timeout cannot settle a claim a second time.
        if (string.IsNullOrEmpty(requestId) || !_pending.TryGetValue(requestId, out pending))
        {
          return;
        }
        _pending.Remove(requestId);
        // Any answer at all clears the run of silences.
        _silences = 0;

        // A verdict number outside ClaimVerdict falls back to Granted.
        ClaimVerdict verdict = Enum.IsDefined(typeof(ClaimVerdict), result)
          ? (ClaimVerdict)result : ClaimVerdict.Granted;
        Announce(pending.Viewer, pending.Identity, true, verdict, previous ?? "");
      }
      catch (Exception ex)
      {
        _log.LogError("Dropped a malformed claim answer from peer " + sender + ": " + ex.Message);
      }
    }

    private void Announce(string viewer, string identity, bool answered,
                          ClaimVerdict verdict, string previous)
    {
      if (Settled != null)
      {
        Settled(viewer, identity, answered, verdict, previous);
      }
    }

    //  Host-side only:
    //  decides, records, and answers.
    private void OnClaim(long sender, string requestId, string viewer, string channel,
                         string identity, long bound)
    {
      try
      {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
          return;
        }
        if (!ModConfig.Enabled.Value)
        {
          return;
        }
        if (string.IsNullOrEmpty(viewer))
        {
          return;
        }
        // Comes after the cheap checks, so a request with no viewer, or one sent while disabled,
        // costs the peer nothing. A claim later dropped for an empty channel still costs one.
        if (!SpendBudget(sender))
        {
          return;
        }

        EnsureRestored();

        // Clipped before normalizing, and a channel that normalizes to nothing is dropped without
        // being judged.
        string normalizedChannel = ColorSpec.NormalizeChannel(Clip(channel));
        if (normalizedChannel.Length == 0)
        {
          return;
        }

        string previous;
        ClaimVerdict verdict = _book.Judge(Clip(viewer), normalizedChannel, Clip(identity),
                                           bound, Time.unscaledTime, out previous);

        // Judge has already recorded the claim, so a NoteMove with an empty id updates the book
        // without getting an answer.
        if (string.IsNullOrEmpty(requestId))
        {
          return;
        }
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc != null)
        {
          // The answer goes only to the peer that asked.
          rpc.InvokeRoutedRPC(sender, ResultRpc, requestId, (int)verdict, previous ?? "");
        }
      }
      catch (Exception ex)
      {
        _log.LogError("A claim request failed: " + ex.Message);
      }
    }

    private void OnRelease(long sender, string viewer, string channel)
    {
      try
      {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
          return;
        }
        if (!SpendBudget(sender))
        {
          return;
        }
        EnsureRestored();
        _book.Release(Clip(viewer), ColorSpec.NormalizeChannel(Clip(channel)));
      }
      catch (Exception ex)
      {
        _log.LogError("A claim release failed: " + ex.Message);
      }
    }

    //  Walks every held ZDO once per host session,
    //  rather than doing it inside every claim.
    private void EnsureRestored()
    {
      if (_restored)
      {
        return;
      }
      // Set before the walk, so the walk happens once per registration even when the manager is
      // missing or the walk throws.
      _restored = true;

      ZDOMan man = ZDOMan.instance;
      if (man == null || man.m_objectsByID == null)
      {
        return;
      }

      int restored = 0;
      foreach (KeyValuePair<ZDOID, ZDO> kv in man.m_objectsByID)
      {
        ZDO zdo = kv.Value;
        if (zdo == null)
        {
          continue;
        }
        string viewer = zdo.GetString(NameStore.ViewerHash, "");
        if (viewer.Length == 0)
        {
          continue;
        }
        _book.Restore(viewer, zdo.GetString(NameStore.ChannelHash, ""),
                      ZdoIdentity.ToStableString(kv.Key),
                      zdo.GetLong(NameStore.BoundHash, 0));
        restored++;
      }

      _log.LogInfo("Rebuilt the claim book from the world: "
        + restored + " named creature(s), " + _book.Count + " viewer(s).");
    }

    public bool CopyClaims(List<ClaimBook.Entry> into)
    {
      // into is cleared even when false is returned off the host.
      into.Clear();
      if (ZNet.instance == null || !ZNet.instance.IsServer())
      {
        return false;
      }
      EnsureRestored();  //  a board drawn before anybody had asked would be empty,
                         //  and empty reads as something else
      _book.CopyTo(into, Time.unscaledTime);
      return true;
    }

    //  The cap is taken across a minute, two per second on average,
    //  rather than as a per second rate.
    private bool SpendBudget(long peer)
    {
      float now = Time.unscaledTime;
      Budget budget;
      // A window starts at the first request after the previous window has run out. For example,
      // the 121st request within 60 seconds of that start is refused, and so is every later one
      // until the window ends.
      if (!_budgets.TryGetValue(peer, out budget) || now - budget.WindowStart > BudgetWindowSeconds)
      {
        budget = new Budget { WindowStart = now, Count = 0 };
      }
      budget.Count++;
      // Budget is a struct, so the updated copy has to be written back.
      _budgets[peer] = budget;
      return budget.Count <= BudgetPerWindow;
    }

    //  Cuts anything a peer sent to 64 characters before it is judged.
    private static string Clip(string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        return "";
      }
      // Null and empty both come back as "".
      return value.Length <= 64 ? value : value.Substring(0, 64);
    }

    private struct Budget
    {
      public float WindowStart;
      public int Count;
    }

    private struct Pending
    {
      public string Viewer;
      public string Identity;
      public float DeadlineAt;
    }
  }
}
