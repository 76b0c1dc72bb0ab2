/*
 * Empty marker interface; IExplicitUpdateHandlerBase derives from it.
 */
#nullable disable
namespace Moon;

public interface IUpdateHandlerBase
{
}
