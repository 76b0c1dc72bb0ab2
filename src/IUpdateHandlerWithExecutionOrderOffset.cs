/*
 * Generic handler adding an offset to its registered execution order.
 */
#nullable disable
namespace Moon;

public interface IUpdateHandlerWithExecutionOrderOffset : IUpdateHandler, IUpdateHandlerBase
{
  int ExecutionOrderOffset { get; }
}
