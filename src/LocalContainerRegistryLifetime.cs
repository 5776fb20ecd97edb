/*
 * Passes Target to PeriodicStutterFix.ReleaseContainer when this component is destroyed.
 */
using UnityEngine;

public sealed class LocalContainerRegistryLifetime : MonoBehaviour
{
    public Container Target;

    private void OnDestroy()
    {
        PeriodicStutterFix.ReleaseContainer(Target);
    }
}
