using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Reflection.Emit;
using BepInEx.Configuration;

public sealed class LocalContainerRegistryLifetime : MonoBehaviour
{
    public Container Target;

    private void OnDestroy()
    {
        PeriodicStutterFix.ReleaseContainer(Target);
    }
}
