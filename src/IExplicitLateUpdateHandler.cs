/*
 * Handler contract called on the late-update pass.
 */
#nullable disable
namespace Moon;

public interface IExplicitLateUpdateHandler : IExplicitUpdateHandlerBase, IUpdateHandlerBase
{
  void OnLateUpdate(float delta);
}
