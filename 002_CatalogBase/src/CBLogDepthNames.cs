using ALog;

// Depth names some files compare the options' LogDepth against, with the values of
// KLogMessage.LogDepth that they mean.
namespace CatalogBase
{
    internal static class LOGDEPTH
    {
        public const KLogMessage.LogDepth Level2 = KLogMessage.LogDepth.Medium;
    }

    /// <summary>Imported with using static by CBCatalogCompare; it has no members of its own.</summary>
    internal static class CBCatalogBase { }
}

namespace CatalogBase.Connections { }

namespace DILM
{
    internal static class LogDepth
    {
        public const KLogMessage.LogDepth Normal = KLogMessage.LogDepth.Normal;
    }
}

namespace CatCompare.Options
{
    internal static class LogVerbosity
    {
        public const KLogMessage.LogDepth Normal = KLogMessage.LogDepth.Normal;
        public const KLogMessage.LogDepth Construct = KLogMessage.LogDepth.Heavy;
    }
}
