/*
 * Holds one nullable ReadOnly flag, false unless set, marked as implicitly used.
 */
using JetBrains.Annotations;

#nullable enable

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
