/*
 * Tests UpdateManager by logging handler names as they run, then checking the run order, the entry
 * counts and the pooled entries. Each test gets fresh managers, one per UpdateType, all given the
 * same array. Statics are reset first so that one test's switches do not leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;
using Xunit;

#nullable disable
namespace Moon.Driver.Tests;

public class UpdateManagerTests
{
  private readonly List<string> log = new List<string>();
  private readonly UpdateManager[] managers = new UpdateManager[(int) UpdateType.COUNT];

  /// <summary>
  /// Runs before each test, because xUnit builds a new instance per test; the static flag outlives
  /// instances.
  /// </summary>
  public UpdateManagerTests()
  {
    UpdateManager.ResetStatics();
    for (int i = 0; i < this.managers.Length; ++i)
      this.managers[i] = new UpdateManager((UpdateType) i, this.managers);
  }

  private string Log => string.Join(" ", this.log);

  /// <summary>
  /// Adding a null run leaves just the logging delegate; otherwise the name is logged before run
  /// executes.
  /// </summary>
  private Handler H(string name, Action run = null) => new Handler { Run = (Action) (() => this.log.Add(name)) + run };

  private class Handler : MonoBehaviour, IUpdateHandlerWithExecutionOrderOffset, IUpdateWhileDisabled
  {
    public Action Run;

    public int ExecutionOrderOffset { get; set; }

    public UpdateType UpdateType { get; set; } = UpdateType.Default;

    public bool ShouldUpdateWhileDisabled { get; set; }

    public void OnUpdate(float delta) => this.Run();
  }

  private class Explicit : IExplicitUpdateHandler, IExplicitLateUpdateHandler, IExplicitFixedUpdateHandler
  {
    public string Calls;

    public void OnUpdate(float delta) => this.Calls += "U" + delta;

    public void OnLateUpdate(float delta) => this.Calls += "L" + delta;

    public void OnFixedUpdate(float delta) => this.Calls += "F" + delta;
  }

  [Fact]
  public void UpdatesInExecutionOrder()
  {
    UpdateManager m = this.managers[0];
    Handler b = this.H("b");
    Handler d = this.H("d");
    // The offset must carry d, added at 3, behind b and c at 5.
    d.ExecutionOrderOffset = 3;
    m.AddHandler(b, 5);
    m.AddHandler(this.H("c"), 5);
    m.AddHandler(this.H("a"), 1);
    m.AddHandler(d, 3);
    // Re-adding b is ignored: the count stays 4 and b keeps order 5.
    m.AddHandler(b, 0);
    Assert.Equal(4, m.EntryCount);
    Assert.Empty(m.ActiveEntries);
    m.Update(0);
    Assert.Equal("a b c d", this.Log);
  }

  [Fact]
  public void RemovesInsideAndOutsideUpdate()
  {
    UpdateManager m = this.managers[0];
    Handler a = this.H("a");
    Handler c = this.H("c");
    m.AddHandler(a, 1);
    m.AddHandler(this.H("b", () => m.RemoveHandler(c)), 2);
    m.AddHandler(c, 3);
    // b removes c mid-pass, so c never runs.
    m.Update(0);
    Assert.Equal(2, m.ActiveEntries.Count);
    m.RemoveHandler(a);
    Assert.Equal(1, m.EntryCount);
    Assert.Single(m.ActiveEntries);
    m.Update(0);
    Assert.Equal("a b b", this.Log);
  }

  [Fact]
  public void AddsDuringUpdate()
  {
    UpdateManager m = this.managers[0];
    Handler late = this.H("late");
    Handler early = this.H("early");
    m.AddHandler(this.H("x", () =>
    {
      m.AddHandler(late, 5);
      m.AddHandler(early, 1);
    }), 5);
    m.AddHandler(this.H("y"), 7);
    // x adds late at 5, which still runs in this pass before y at 7. It also adds early at 1, a
    // position already passed, so early waits a frame.
    m.Update(0);
    m.Update(0);
    Assert.Equal("x late y early x late y", this.Log);
  }

  [Fact]
  public void CallsExplicitHandlersFromTheirManagers()
  {
    Explicit e = new Explicit();
    for (int i = 0; i < this.managers.Length; ++i)
    {
      this.managers[i].AddHandler(e, 0);
      // Delta i+1 shows which call each manager makes: 0 OnUpdate, 1 OnLateUpdate, 2
      // OnFixedUpdate.
      this.managers[i].Update(i + 1);
    }
    Assert.Equal("U1L2F3", e.Calls);
  }

  [Fact]
  public void MovesGenericHandlersToTheirUpdateType()
  {
    Handler h = this.H("h");
    h.UpdateType = UpdateType.LateUpdate;
    this.managers[0].AddHandler(h, 0);
    this.managers[1].AddHandler(this.H("d"), 1);
    // h wants LateUpdate, so manager 0 moves it to manager 1 without running it; at order 0 it
    // then runs before d.
    this.managers[0].Update(0);
    Assert.Empty(this.managers[0].ActiveEntries);
    Assert.Equal(2, this.managers[1].EntryCount);
    this.managers[1].Update(0);
    h.UpdateType = UpdateType.FixedUpdate;
    // Now wanting FixedUpdate, h moves again, so this pass runs only d.
    this.managers[1].Update(0);
    this.managers[2].Update(0);
    Assert.Equal("h d d h", this.Log);
  }

  [Fact]
  public void SuspendsDisabledBehaviours()
  {
    UpdateManager m = this.managers[0];
    Handler b = this.H("b");
    m.AddHandler(b, 0);
    b.enabled = false;
    // Skipped while disabled; the next pass runs because the flag allows it, and an inactive
    // GameObject skips it again.
    m.Update(0);
    b.ShouldUpdateWhileDisabled = true;
    m.Update(0);
    b.enabled = true;
    b.ShouldUpdateWhileDisabled = false;
    b.gameObject.SetActive(false);
    m.Update(0);
    b.gameObject.SetActive(true);
    m.Update(0);
    Assert.Equal("b b", this.Log);
  }

  [Fact]
  public void PoolsEntriesByKind()
  {
    UpdateManager m = this.managers[0];
    Handler a = this.H("a");
    m.AddHandler(a, 0);
    m.Update(0);
    UpdateManager.Entry entry = m.ActiveEntries[0];
    m.RemoveHandler(a);
    Assert.Null(entry.Handler);
    Assert.Equal("Handler", entry.PreviousUpdateHandlerType);
    m.AddHandler(new Explicit(), 0);
    // The freed entry kept its type name, so a gets it back while the Explicit handler gets a new
    // one.
    m.AddHandler(a, 1);
    m.Update(0);
    Assert.Same(entry, m.ActiveEntries[1]);
  }

  [Fact]
  public void IgnoresRegistrationWhileEntryManagementIsDisabled()
  {
    UpdateManager m = this.managers[0];
    Handler a = this.H("a");
    m.AddHandler(a, 0);
    UpdateManager.DisableEntryManagement = true;
    // With the flag set, this add and the next remove are ignored, so a still runs.
    m.AddHandler(this.H("b"), 0);
    m.RemoveHandler(a);
    m.Update(0);
    UpdateManager.ResetStatics();
    m.RemoveHandler(a);
    Assert.Equal(0, m.EntryCount);
    Assert.Equal("a", this.Log);
  }

  [Fact]
  public void ProfilesWhenEnabled()
  {
    UpdateManager m = this.managers[0];
    // Samples is static, so it is cleared first; only the profiled pass adds a sample, named after
    // the handler type.
    Profiler.Samples.Clear();
    m.AddHandler(this.H("a"), 0);
    m.Update(0);
    m.EnableProfiling = true;
    m.Update(0);
    Assert.Equal(new[] { "Handler" }, Profiler.Samples);
  }

  [Fact]
  public void DumpsEntriesInUpdateOrder()
  {
    UpdateManager m = this.managers[0];
    Handler b = this.H("b");
    m.AddHandler(this.H("a"), 2);
    m.AddHandler(b, 1);
    m.Update(0);
    // Disabled after the last update, b is still dumped as suspended, listed in update order
    // before a.
    b.enabled = false;
    MemoryStream stream = new MemoryStream();
    using (StreamWriter sw = new StreamWriter(stream))
      m.DumpEntries(sw);
    Assert.Equal("Update: 2 entries\n  1 Handler suspended\n  2 Handler\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
  }
}
