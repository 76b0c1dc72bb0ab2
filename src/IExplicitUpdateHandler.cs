/*
 * Handler contract called on the per-frame update pass.
 */
#nullable disable
namespace Moon;

public interface IExplicitUpdateHandler : IExplicitUpdateHandlerBase, IUpdateHandlerBase
{
  void OnUpdate(float delta);
}
