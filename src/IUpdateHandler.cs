/*
 * Generic handler naming its own update type and callback.
 */
#nullable disable
namespace Moon;

public interface IUpdateHandler : IUpdateHandlerBase
{
  UpdateType UpdateType { get; }

  void OnUpdate(float delta);
}
