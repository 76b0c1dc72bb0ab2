/*
 * Handler contract called on the fixed-update pass.
 */
#nullable disable
namespace Moon;

public interface IExplicitFixedUpdateHandler : IExplicitUpdateHandlerBase, IUpdateHandlerBase
{
  void OnFixedUpdate(float delta);
}
