// Stand-in for the Unity engine: only the members that Moon.Driver uses.
#nullable disable
namespace UnityEngine;

public class GameObject
{
  public bool activeInHierarchy { get; private set; } = true;

  public void SetActive(bool value) => this.activeInHierarchy = value;
}

public class MonoBehaviour
{
  public bool enabled { get; set; } = true;

  public GameObject gameObject { get; } = new GameObject();
}
