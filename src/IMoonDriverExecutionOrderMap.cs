/*
 * Looks up an execution order for a type, returning whether one exists.
 */
using System;

#nullable disable
namespace Moon;

public interface IMoonDriverExecutionOrderMap
{
  bool TryGetExecutionOrderFor(Type type, out int order);
}
