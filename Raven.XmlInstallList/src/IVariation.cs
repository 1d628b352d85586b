/*
 * Declares the read-only view of an install-list variation: its location, notes, parameters,
 * version and indexed dependencies, plus the upgrade kinds.
 */
using System;

namespace Raven.XmlInstallList
{
    public enum UpgradeType
    {
        Any,
        New,
        Specific
    }

    public interface IVariation : IEnabled , ICloneable , IComparable
    {
        string Location { get; }
        string Notes { get; }
        string Parameters { get; }
        string Version { get; }
        IDependency[] CloneDependencies(CloneLevel level);
        IDependency GetDependency(int index);
        int GetDependencyCount();
    }
}
