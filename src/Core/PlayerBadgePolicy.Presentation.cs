using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    internal static partial class PlayerBadgePolicy
    {
        /// <summary>
        /// Keeps at most capacity badges, chosen by OverflowPriority, and shows the kept ones in
        /// presentation order. All badges and the tooltip are kept, so Collapse can rebuild.
        /// </summary>
        private static PlayerBadgePresentation BuildPresentation(IReadOnlyList<PlayerBadgeKind> badges, string tooltipText, int capacity)
        {
            IReadOnlyList<PlayerBadgeKind> all = badges ?? Array.Empty<PlayerBadgeKind>();
            HashSet<PlayerBadgeKind> kept = new HashSet<PlayerBadgeKind>(OverflowPriority.Where(all.Contains).Take(Math.Max(0, capacity)));
            string displayText = string.Join(" ", OrderedBadges.Where(kept.Contains).Select(Token));
            return new PlayerBadgePresentation(all, displayText, tooltipText, all.Distinct().Count() - kept.Count);
        }
    }
}
