/*
 * Empty marker interface extending IUpdateHandlerBase, adding no members.
 */
#nullable disable
namespace Moon;

public interface IExplicitUpdateHandlerBase : IUpdateHandlerBase
{
}
