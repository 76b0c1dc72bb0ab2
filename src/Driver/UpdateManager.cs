/*
 * Runs registered handlers once per Update call, in ascending execution order, for one update
 * type. AddHandler and RemoveHandler only change a handler map and two queues. Queued
 * registrations join the sorted active list at the start of Update, or join the current pass at
 * once if added mid-loop. Removals requested during the loop are deferred until it ends. Entries
 * come from static pools shared by every manager, which the static constructor creates through
 * ResetStatics, and generic handlers reporting another update type are handed to the matching
 * manager in the managers array.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

#nullable disable
namespace Moon.Driver;

public class UpdateManager
{
  public readonly UpdateType UpdateType;
  /// <summary>
  /// While true, AddHandler and RemoveHandler return without doing anything.
  /// </summary>
  public static bool DisableEntryManagement;
  private List<UpdateManager.Entry> m_activeEntries;
  private Queue<UpdateManager.Entry> m_registrationQueue;
  private Queue<UpdateManager.Entry> m_deregistrationQueue;
  /// <summary>
  /// Uses reference equality, so handlers that override Equals still get one entry each; it
  /// includes queued entries, which EntryCount therefore counts.
  /// </summary>
  private Dictionary<IUpdateHandlerBase, UpdateManager.Entry> m_entryByHandler;
  /// <summary>
  /// Indexed by (int)UpdateType in MoveEntryToCorrectManager.
  /// </summary>
  private UpdateManager[] m_managers;
  private static Queue<UpdateManager.GenericEntry> m_entryPool;
  private static Queue<UpdateManager.ExplicitEntry> m_explicitPool;
  private static UpdateManager.ActiveEntryComparer m_activeEntryCmp;
  private static UpdateManager.UpdatedEntryComparer m_updatedEntryCmp;
  /// <summary>
  /// Each Update increments this, and entries record the pass they last ran in so no entry runs
  /// twice in one pass.
  /// </summary>
  private int m_updateCounter;
  private bool m_isUpdating;
  private bool m_newEntriesToBeAdded;
  /// <summary>
  /// Per-pass snapshot of the active list, so MoveEntryToCorrectManager can remove from
  /// m_activeEntries mid-loop without shifting the loop's indices.
  /// </summary>
  private List<UpdateManager.Entry> m_entriesToUpdate;
  private bool m_enableProfiling;

  static UpdateManager() => ResetStatics();

  public UpdateManager(UpdateType updateType, UpdateManager[] managers)
  {
    this.UpdateType = updateType;
    this.m_managers = managers;
    this.m_activeEntries = new ();
    this.m_registrationQueue = new ();
    this.m_deregistrationQueue = new ();
    this.m_entryByHandler = new (ReferenceEqualityComparer.Instance);
    this.m_entriesToUpdate = new ();
  }

  public IReadOnlyList<UpdateManager.Entry> ActiveEntries => this.m_activeEntries;

  public int EntryCount => this.m_entryByHandler.Count;

  public static void ResetStatics()
  {
    DisableEntryManagement = false;
    m_entryPool = new ();
    m_explicitPool = new ();
    m_activeEntryCmp = new ();
    m_updatedEntryCmp = new ();
  }

  public bool EnableProfiling
  {
    get => this.m_enableProfiling;
    set
    {
      this.m_enableProfiling = value;
    }
  }

  public void AddHandler(IUpdateHandlerBase updateHandler, int executionOrder)
  {
    // A handler already in the map is ignored rather than registered twice.
    if (DisableEntryManagement || this.m_entryByHandler.ContainsKey(updateHandler))
      return;
    UpdateManager.Entry entry = GetEntryFromPool(updateHandler, this.UpdateType);
    // The handler's offset is added to the caller's order, e.g. 100 with offset -5 gives 95.
    entry.ExecutionOrder = executionOrder + ((updateHandler as IUpdateHandlerWithExecutionOrderOffset)?.ExecutionOrderOffset ?? 0);
    entry.NewlyAdded = true;
    this.m_entryByHandler.Add(updateHandler, entry);
    this.m_registrationQueue.Enqueue(entry);
    this.m_newEntriesToBeAdded = true;
  }

  private void QueueForDeregistrationIfNeeded(UpdateManager.Entry entry)
  {
    // Merged entries are removed at once when no pass is running; otherwise the flag makes
    // ShouldUpdate false and removal waits for the end of Update, after a still-queued entry has
    // been merged.
    if (!this.m_isUpdating && !entry.NewlyAdded)
    {
      this.RemoveEntry(entry);
      return;
    }
    entry.MarkedForRemoval = true;
    this.m_deregistrationQueue.Enqueue(entry);
  }

  public void RemoveHandler(IUpdateHandlerBase drivable)
  {
    if (!DisableEntryManagement && this.m_entryByHandler.Remove(drivable, out UpdateManager.Entry entry))
      this.QueueForDeregistrationIfNeeded(entry);
  }

  private void AddNewEntriesToActiveEntries(int updCnt)
  {
    while (this.m_registrationQueue.TryDequeue(out UpdateManager.Entry entry))
    {
      entry.NewlyAdded = false;
      // One below the current pass, so the loop's skip check does not treat the entry as already
      // run.
      entry.UpdateCounter = updCnt - 1;
      AddEntryByInsertSort(this.m_activeEntries, entry, m_activeEntryCmp);
    }
    this.m_newEntriesToBeAdded = false;
  }

  private void AddNewEntriesToActiveEntriesAndEntriesToUpdate(int updCnt)
  {
    // Runs before the merge below clears NewlyAdded, so UpdatedEntryComparer still sees new
    // entries as new. One sorting before the current index shifts the current entry forward, where
    // its counter skips it, and waits for the next Update.
    foreach (UpdateManager.Entry entry in this.m_registrationQueue)
      AddEntryByInsertSort(this.m_entriesToUpdate, entry, m_updatedEntryCmp);
    this.AddNewEntriesToActiveEntries(updCnt);
  }

  public void Update(float deltaTime)
  {
    int updCnt = ++this.m_updateCounter;
    this.AddNewEntriesToActiveEntries(updCnt);
    // Makes RemoveHandler defer removals until the loop ends.
    this.m_isUpdating = true;
    this.m_entriesToUpdate.Clear();
    this.m_entriesToUpdate.AddRange(this.m_activeEntries);
    for (int i = 0; i < this.m_entriesToUpdate.Count; ++i)
    {
      UpdateManager.Entry entry = this.m_entriesToUpdate[i];
      if (entry.UpdateCounter == updCnt)
        continue;
      entry.UpdateCounter = updCnt;
      this.UpdateHandlerEntry(entry, deltaTime);
      // Handlers registered by the entry just run are merged now so later-ordered ones still run
      // this pass.
      if (this.m_newEntriesToBeAdded)
        this.AddNewEntriesToActiveEntriesAndEntriesToUpdate(updCnt);
    }
    this.m_isUpdating = false;
    // Applies removals deferred during the loop.
    while (this.m_deregistrationQueue.TryDequeue(out UpdateManager.Entry entry))
      this.RemoveEntry(entry);
  }

  private void UpdateHandlerEntry(UpdateManager.Entry entry, float deltaTime)
  {
    if (!entry.ShouldUpdate)
      return;
    // A generic handler reporting a different, non-Default type is handed over instead of run; it
    // runs in that manager's next Update.
    if (entry is UpdateManager.GenericEntry genericEntry && genericEntry.GenericHandler.UpdateType != UpdateType.Default && genericEntry.GenericHandler.UpdateType != this.UpdateType)
    {
      this.MoveEntryToCorrectManager(genericEntry);
      return;
    }
    if (this.m_enableProfiling)
      Profiler.BeginSample(entry.UpdateHandlerType);
    entry.OnUpdate(deltaTime);
    if (this.m_enableProfiling)
      Profiler.EndSample();
  }

  /// <summary>
  /// Linear scan confirming the list is sorted under cmp; if not, binary search could pick a wrong
  /// spot.
  /// </summary>
  private static bool ListIsValidForBinarySearch(
    List<UpdateManager.Entry> entryList,
    IComparer<UpdateManager.Entry> cmp)
  {
    for (int i = 1; i < entryList.Count; ++i)
    {
      if (cmp.Compare(entryList[i - 1], entryList[i]) > 0)
        return false;
    }
    return true;
  }

  /// <summary>
  /// Finds the first element that compares greater, so equal keys keep arrival order. Orders
  /// [0,10,10,20] plus 10: mid 2 (10 ≤ 10) gives low 3, mid 3 (20 &gt; 10) gives high 3, insert at
  /// 3.
  /// </summary>
  private static void AddEntryByInsertSort(
    List<UpdateManager.Entry> entryList,
    UpdateManager.Entry entry,
    IComparer<UpdateManager.Entry> cmp)
  {
    bool binary = ListIsValidForBinarySearch(entryList, cmp);
    int low = 0;
    int high = entryList.Count;
    while (low < high)
    {
      // In linear mode mid equals low, stepping one element at a time.
      int mid = binary ? (low + high) / 2 : low;
      if (cmp.Compare(entryList[mid], entry) <= 0)
        low = mid + 1;
      else
        high = mid;
    }
    entryList.Insert(low, entry);
  }

  /// <summary>
  /// Callers must already have dropped the entry from m_entryByHandler; the entry is reset and
  /// pooled.
  /// </summary>
  private void RemoveEntry(UpdateManager.Entry entry)
  {
    this.m_activeEntries.Remove(entry);
    ReturnEntryToPool(entry);
  }

  /// <summary>
  /// Keeps ExecutionOrder and queues the entry at the target, which merges it at its next Update.
  /// </summary>
  protected void MoveEntryToCorrectManager(UpdateManager.GenericEntry entry)
  {
    UpdateManager manager = this.m_managers[(int) entry.GenericHandler.UpdateType];
    this.m_entryByHandler.Remove(entry.Handler);
    this.m_activeEntries.Remove(entry);
    entry.NewlyAdded = true;
    manager.m_entryByHandler.Add(entry.Handler, entry);
    manager.m_registrationQueue.Enqueue(entry);
    manager.m_newEntriesToBeAdded = true;
  }

  private static UpdateManager.Entry GetEntryFromPool(
    IUpdateHandlerBase handler,
    UpdateType updateType)
  {
    UpdateManager.Entry entry;
    // IUpdateHandler gets a GenericEntry; every other handler gets an ExplicitEntry.
    if (handler is IUpdateHandler)
      entry = m_entryPool.TryDequeue(out UpdateManager.GenericEntry genericEntry) ? genericEntry : new UpdateManager.GenericEntry();
    else
    {
      UpdateManager.ExplicitEntry explicitEntry = m_explicitPool.TryDequeue(out UpdateManager.ExplicitEntry pooled) ? pooled : new UpdateManager.ExplicitEntry();
      // Must precede setting Handler, whose setter picks the callback by UpdateType.
      explicitEntry.UpdateType = updateType;
      entry = explicitEntry;
    }
    entry.Handler = handler;
    entry.UpdateHandlerType = handler.GetType().Name;
    entry.HandlerBehaviour = handler as MonoBehaviour;
    entry.IsMonobehaviour = entry.HandlerBehaviour != null;
    entry.HandlerGameObject = entry.HandlerBehaviour?.gameObject;
    // Only MonoBehaviour handlers are suspended when disabled or inactive.
    entry.ShouldBeAutoSuspended = entry.IsMonobehaviour;
    entry.HandlerAsUpdateWhileDisabled = handler as IUpdateWhileDisabled;
    return entry;
  }

  private static void ReturnEntryToPool(UpdateManager.Entry entry)
  {
    // Clearing references stops pooled entries from keeping handlers alive.
    entry.Reset();
    if (entry is UpdateManager.GenericEntry genericEntry)
      m_entryPool.Enqueue(genericEntry);
    else
      m_explicitPool.Enqueue((UpdateManager.ExplicitEntry) entry);
  }

  public void DumpEntries(System.IO.StreamWriter sw)
  {
    // The count includes queued entries, but only active entries are listed.
    sw.WriteLine($"{this.UpdateType}: {this.EntryCount} entries");
    foreach (UpdateManager.Entry entry in this.m_activeEntries)
      sw.WriteLine($"  {entry.ExecutionOrder} {entry.UpdateHandlerType}{(entry.MarkedForRemoval ? " marked for removal" : entry.ShouldUpdate ? "" : " suspended")}");
  }

  /// <summary>
  /// Per-handler record with cached Unity lookups, reused through the pools.
  /// </summary>
  public abstract class Entry
  {
    public int ExecutionOrder;
    public int UpdateCounter;
    public bool MarkedForRemoval;
    public bool ShouldBeAutoSuspended;
    public string UpdateHandlerType;
    /// <summary>
    /// Set only by Reset, keeping the last handler's type name after the entry is pooled.
    /// </summary>
    public string PreviousUpdateHandlerType;
    public MonoBehaviour HandlerBehaviour;
    public GameObject HandlerGameObject;
    public bool IsMonobehaviour;
    public bool NewlyAdded;
    public IUpdateWhileDisabled HandlerAsUpdateWhileDisabled;

    public abstract IUpdateHandlerBase Handler { get; set; }

    public bool ShouldUpdate
    {
      get
      {
        // Marked entries never run, whatever their suspension state.
        if (this.MarkedForRemoval)
          return false;
        // Non-suspendable entries always run; MonoBehaviours run when enabled and active in the
        // hierarchy, otherwise only if IUpdateWhileDisabled asks.
        if (!this.ShouldBeAutoSuspended || this.HandlerBehaviour.enabled && this.HandlerGameObject.activeInHierarchy)
          return true;
        return this.HandlerAsUpdateWhileDisabled != null && this.HandlerAsUpdateWhileDisabled.ShouldUpdateWhileDisabled;
      }
    }

    public abstract void OnUpdate(float deltaTime);

    public virtual void Reset()
    {
      this.PreviousUpdateHandlerType = this.UpdateHandlerType;
      this.UpdateHandlerType = null;
      this.ExecutionOrder = 0;
      this.UpdateCounter = 0;
      this.MarkedForRemoval = false;
      this.ShouldBeAutoSuspended = false;
      this.HandlerBehaviour = null;
      this.HandlerGameObject = null;
      this.IsMonobehaviour = false;
      this.NewlyAdded = false;
      this.HandlerAsUpdateWhileDisabled = null;
    }
  }

  public class ActiveEntryComparer : IComparer<UpdateManager.Entry>
  {
    public int Compare(UpdateManager.Entry x, UpdateManager.Entry y)
    {
      return x.ExecutionOrder.CompareTo(y.ExecutionOrder);
    }
  }

  public class UpdatedEntryComparer : IComparer<UpdateManager.Entry>
  {
    public int Compare(UpdateManager.Entry x, UpdateManager.Entry y)
    {
      int order = x.ExecutionOrder.CompareTo(y.ExecutionOrder);
      // Ties put false before true, so new entries follow existing ones of equal order.
      return order != 0 ? order : x.NewlyAdded.CompareTo(y.NewlyAdded);
    }
  }

  public class GenericEntry : UpdateManager.Entry
  {
    public IUpdateHandler GenericHandler;

    public override IUpdateHandlerBase Handler
    {
      get => this.GenericHandler;
      // Handlers that are not IUpdateHandler become null.
      set => this.GenericHandler = value as IUpdateHandler;
    }

    public override void OnUpdate(float deltaTime)
    {
      this.GenericHandler.OnUpdate(deltaTime);
    }

    public override void Reset()
    {
      base.Reset();
      this.GenericHandler = null;
    }
  }

  public class ExplicitEntry : UpdateManager.Entry
  {
    private IExplicitUpdateHandler m_updateHandler;
    private IExplicitFixedUpdateHandler m_fixedUpdateHandler;
    private IExplicitLateUpdateHandler m_lateUpdateHandler;
    public IExplicitUpdateHandlerBase ExplicitHandler;
    public UpdateType UpdateType;

    public override IUpdateHandlerBase Handler
    {
      get => this.ExplicitHandler;
      set
      {
        this.ExplicitHandler = value as IExplicitUpdateHandlerBase;
        // Only the interface matching UpdateType is kept, so OnUpdate calls at most one method;
        // with Default it calls none.
        this.m_updateHandler = this.UpdateType == UpdateType.Update ? value as IExplicitUpdateHandler : null;
        this.m_lateUpdateHandler = this.UpdateType == UpdateType.LateUpdate ? value as IExplicitLateUpdateHandler : null;
        this.m_fixedUpdateHandler = this.UpdateType == UpdateType.FixedUpdate ? value as IExplicitFixedUpdateHandler : null;
      }
    }

    public override void OnUpdate(float deltaTime)
    {
      this.m_updateHandler?.OnUpdate(deltaTime);
      this.m_lateUpdateHandler?.OnLateUpdate(deltaTime);
      this.m_fixedUpdateHandler?.OnFixedUpdate(deltaTime);
    }

    public override void Reset()
    {
      base.Reset();
      // Runs the setter with null, clearing all four handler fields.
      this.Handler = null;
      this.UpdateType = UpdateType.Default;
    }
  }
}
