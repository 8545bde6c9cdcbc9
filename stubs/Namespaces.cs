// Stand-in: namespaces of the trading platform's SDK that the indicator imports without using a
// type from them, and the SDK's [Parameter] attribute and strategy-state enum.
using System;

namespace OFT.Attributes
{
    /// <summary>Stand-in: marks a property that the platform shows and saves as a setting.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
    }
}

namespace OFT.Attributes.Editors { internal static class NamespaceMarker { } }
namespace OFT.Localization { internal static class NamespaceMarker { } }
namespace OFT.Rendering.Tools { internal static class NamespaceMarker { } }
namespace ATAS.Indicators.Filters { internal static class NamespaceMarker { } }
namespace ATAS.Indicators.Technical { internal static class NamespaceMarker { } }
namespace ATAS.Indicators.Validation { internal static class NamespaceMarker { } }
namespace ATAS.Indicators.Drawing { internal static class NamespaceMarker { } }
namespace ATAS.Strategies.Chart { internal static class NamespaceMarker { } }
namespace ATAS.Strategies.Trading { internal static class NamespaceMarker { } }
namespace ATAS.Clouds.Shared.Experimental { internal static class NamespaceMarker { } }

namespace ATAS.Strategies
{
    /// <summary>Stand-in: the host's calculation state; Regular is a live (not history) bar.</summary>
    public enum StrategyStates
    {
        Calculating,
        Regular,
    }
}
