using Moon.Driver;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Moon.Driver;

/// <summary>
/// Dispatches per-frame, late and fixed-step updates to registered handlers in execution order; one
/// instance serves one UpdateType.
/// </summary>
public class UpdateManager
{
  public readonly UpdateType UpdateType;
  public static bool DisableEntryManagement;
  private List<UpdateManager.Entry> m_activeEntries;
  private Queue<UpdateManager.Entry> m_registrationQueue;
  private Queue<UpdateManager.Entry> m_deregistrationQueue;
  /// <summary>
  /// One entry per handler, keyed by reference; EntryCount reads this map, so it can differ from
  /// the length of ActiveEntries.
  /// </summary>
  private Dictionary<IUpdateHandlerBase, UpdateManager.Entry> m_entryByHandler;
  private UpdateManager[] m_managers;
  /// <summary>
  /// Pools are static, so every manager instance draws from and returns to the same queues; generic
  /// and explicit entries are pooled separately.
  /// </summary>
  private static Queue<UpdateManager.GenericEntry> m_entryPool;
  private static Queue<UpdateManager.ExplicitEntry> m_explicitPool;
  /// <summary>
  /// Comparers are static and shared by all instances; the two orderings serve different lists.
  /// </summary>
  private static UpdateManager.ActiveEntryComparer m_activeEntryCmp;
  private static UpdateManager.UpdatedEntryComparer m_updatedEntryCmp;
  private int m_updateCounter;
  private bool m_isUpdating;
  private bool m_newEntriesToBeAdded;
  private List<UpdateManager.Entry> m_entriesToUpdate;

  /// <summary>
  /// A read-only view over the live list, not a copy; it changes as entries are added or removed.
  /// </summary>
  public IReadOnlyList<UpdateManager.Entry> ActiveEntries => this.m_activeEntries;

  public int EntryCount => this.m_entryByHandler.Count;

  public static void ResetStatics()
  {
  }

  public bool EnableProfiling
  {
    get => default (bool);
    set
    {
    }
  }

  public void AddHandler(IUpdateHandlerBase updateHandler, int executionOrder)
  {
  }

  private void QueueForDeregistrationIfNeeded(UpdateManager.Entry entry)
  {
  }

  public void RemoveHandler(IUpdateHandlerBase drivable)
  {
  }

  private void AddNewEntriesToActiveEntries(int updCnt)
  {
  }

  private void AddNewEntriesToActiveEntriesAndEntriesToUpdate(int updCnt)
  {
  }

  public void Update(float deltaTime)
  {
  }

  private void UpdateHandlerEntry(UpdateManager.Entry entry, float deltaTime)
  {
  }

  private static bool ListIsValidForBinarySearch(
    List<UpdateManager.Entry> entryList,
    IComparer<UpdateManager.Entry> cmp)
  {
    return default (bool);
  }

  private static void AddEntryByInsertSort(
    List<UpdateManager.Entry> entryList,
    UpdateManager.Entry entry,
    IComparer<UpdateManager.Entry> cmp)
  {
  }

  private void RemoveEntry(UpdateManager.Entry entry)
  {
  }

  protected void MoveEntryToCorrectManager(UpdateManager.GenericEntry entry)
  {
  }

  private static UpdateManager.Entry GetEntryFromPool(
    IUpdateHandlerBase handler,
    UpdateType updateType)
  {
    return null;
  }

  private static void ReturnEntryToPool(UpdateManager.Entry entry)
  {
  }

  public void DumpEntries(System.IO.StreamWriter sw)
  {
  }

  public abstract class Entry
  {
    /// <summary>
    /// Sort key for the active lists; ties are left to the comparers.
    /// </summary>
    public int ExecutionOrder;
    public int UpdateCounter;
    public bool MarkedForRemoval;
    public bool ShouldBeAutoSuspended;
    public string UpdateHandlerType;
    public string PreviousUpdateHandlerType;
    public MonoBehaviour HandlerBehaviour;
    public GameObject HandlerGameObject;
    public bool IsMonobehaviour;
    public bool NewlyAdded;
    /// <summary>
    /// Holds the handler only when it implements IUpdateWhileDisabled, and is null otherwise.
    /// </summary>
    public IUpdateWhileDisabled HandlerAsUpdateWhileDisabled;

    public abstract IUpdateHandlerBase Handler { get; set; }

    public bool ShouldUpdate
    {
      get
      {
        return default (bool);
      }
    }

    public abstract void OnUpdate(float deltaTime);

    public virtual void Reset()
    {
    }
  }

  public class ActiveEntryComparer : IComparer<UpdateManager.Entry>
  {
    public int Compare(UpdateManager.Entry x, UpdateManager.Entry y)
    {
      return default (int);
    }
  }

  public class UpdatedEntryComparer : IComparer<UpdateManager.Entry>
  {
    public int Compare(UpdateManager.Entry x, UpdateManager.Entry y)
    {
      return default (int);
    }
  }

  public class GenericEntry : UpdateManager.Entry
  {
    public IUpdateHandler GenericHandler;

    public override IUpdateHandlerBase Handler
    {
      get => this.GenericHandler;
      // The cast uses "as", so a handler that is not an IUpdateHandler is stored as null rather
      // than throwing.
      set => this.GenericHandler = value as IUpdateHandler;
    }

    public override void OnUpdate(float deltaTime)
    {
    }

    public override void Reset()
    {
    }
  }

  public class ExplicitEntry : UpdateManager.Entry
  {
    private IExplicitUpdateHandler m_updateHandler;
    private IExplicitFixedUpdateHandler m_fixedUpdateHandler;
    private IExplicitLateUpdateHandler m_lateUpdateHandler;
    public IExplicitUpdateHandlerBase ExplicitHandler;
    /// <summary>
    /// Tells which of the three typed handler fields applies to this entry.
    /// </summary>
    public UpdateType UpdateType;

    public override IUpdateHandlerBase Handler
    {
      get => this.ExplicitHandler;
      // The cast uses "as", so a handler that is not an IExplicitUpdateHandlerBase is stored as
      // null rather than throwing.
      set => this.ExplicitHandler = value as IExplicitUpdateHandlerBase;
    }

    public override void OnUpdate(float deltaTime)
    {
    }

    public override void Reset()
    {
    }
  }
}
