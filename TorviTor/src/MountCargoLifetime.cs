/*
 * Passes its Container to MountStorage.Forget when the component is destroyed.
 */
using UnityEngine;

namespace TorviTor {
  internal sealed class MountCargoLifetime : MonoBehaviour {
    internal Container Container;

    private void OnDestroy() => MountStorage.Forget(Container);
  }
}
