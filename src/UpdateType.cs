/*
 * Update kinds; non-Default values index the managers array.
 */
#nullable disable
namespace Moon;

public enum UpdateType
{
  Default = -1,
  Update = 0,
  LateUpdate = 1,
  FixedUpdate = 2,
  COUNT = 3,
}
