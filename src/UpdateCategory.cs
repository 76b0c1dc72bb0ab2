/*
 * Two-value classification: Visuals and Physical.
 */
#nullable disable
namespace Moon;

public enum UpdateCategory
{
  Visuals,
  Physical,
}
