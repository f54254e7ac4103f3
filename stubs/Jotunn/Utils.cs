// Stand-in for Jötunn.Utils: the network compatibility attribute and loading an embedded asset bundle.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils;

public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }

public enum VersionStrictness { Minor = 1 }

[AttributeUsage(AttributeTargets.Class)]
public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute;

public static class AssetUtils
{
    // The manifest resource whose name ends with the bundle name, read through AssetBundle; null if absent.
    public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
    {
        string name = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName, StringComparison.Ordinal));
        if (name == null) return null;
        using var stream = resourceAssembly.GetManifestResourceStream(name);
        return AssetBundle.LoadFromStream(stream);
    }
}
