/*
 * Lets a disabled or inactive MonoBehaviour handler keep updating.
 */
#nullable disable
namespace Moon;

public interface IUpdateWhileDisabled
{
  bool ShouldUpdateWhileDisabled { get; }
}
