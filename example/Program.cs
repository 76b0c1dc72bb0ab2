/*
 * Demo that builds one UpdateManager per UpdateType, all sharing one array. It registers a clock
 * and a spinner with manager 0, and a physics object with managers 1 and 2, which call its late
 * and fixed methods. It runs three frames, then dumps every manager's entries to standard output.
 */
using System;
using System.IO;
using Moon;
using Moon.Driver;
using UnityEngine;

#nullable disable
UpdateManager[] managers = new UpdateManager[(int) UpdateType.COUNT];
for (int i = 0; i < managers.Length; ++i)
  managers[i] = new UpdateManager((UpdateType) i, managers);
Spinner spinner = new Spinner();
Physics physics = new Physics();
managers[0].AddHandler(new Clock(), 0);
managers[0].AddHandler(spinner, 10);
managers[1].AddHandler(physics, 0);
managers[2].AddHandler(physics, 0);
for (int frame = 1; frame <= 3; ++frame)
{
  // frame < 3 disables the Spinner on the third frame, and a disabled behaviour is suspended.
  spinner.enabled = frame < 3;
  Console.WriteLine($"frame {frame}");
  managers[0].Update(0.016f);
  managers[1].Update(0.016f);
  managers[2].Update(0.02f);
}
using StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
foreach (UpdateManager manager in managers)
  manager.DumpEntries(sw);

class Clock : IUpdateHandler
{
  public UpdateType UpdateType => UpdateType.Update;

  public void OnUpdate(float delta) => Console.WriteLine($"  Clock.OnUpdate {delta}");
}

class Spinner : MonoBehaviour, IUpdateHandler
{
  public UpdateType UpdateType => UpdateType.Default;

  public void OnUpdate(float delta) => Console.WriteLine($"  Spinner.OnUpdate {delta}");
}

class Physics : IExplicitLateUpdateHandler, IExplicitFixedUpdateHandler
{
  public void OnLateUpdate(float delta) => Console.WriteLine($"  Physics.OnLateUpdate {delta}");

  public void OnFixedUpdate(float delta) => Console.WriteLine($"  Physics.OnFixedUpdate {delta}");
}
