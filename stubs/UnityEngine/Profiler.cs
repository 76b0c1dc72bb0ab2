// Stand-in for the Unity profiler: it keeps the names of the samples begun.
using System.Collections.Generic;

#nullable disable
namespace UnityEngine.Profiling;

public static class Profiler
{
  public static readonly List<string> Samples = new List<string>();

  public static void BeginSample(string name) => Profiler.Samples.Add(name);

  public static void EndSample()
  {
  }
}
