/*
 * Holds back work/relax classification of mood and achievement observations until a first baseline
 * has been taken. Until the matching flag on WorkRelaxLedgerRecovery is set, classification yields
 * Unclassified. The refresh methods classify first and only then set the flag. So the first
 * refresh after recovery yields Unclassified, and later refreshes keep the requested mode.
 */
namespace GalsaVia.QoLTweaks.Core{
internal static class WorkRelaxObservationBaselinePolicy{
internal static WorkRelaxAttributionMode ClassifyMood(WorkRelaxLedgerRecovery recovery,WorkRelaxAttributionMode mode){return recovery.MoodBaselineInitialized?mode:WorkRelaxAttributionMode.Unclassified;}
internal static WorkRelaxAttributionMode ClassifyAchievement(WorkRelaxLedgerRecovery recovery,WorkRelaxAttributionMode mode){return recovery.AchievementBaselineInitialized?mode:WorkRelaxAttributionMode.Unclassified;}
/// <summary>
/// Any WorkRelaxMode other than Relax maps to Work before the baseline check.
/// </summary>
internal static WorkRelaxAttributionMode ClassifyMood(WorkRelaxLedgerRecovery recovery,WorkRelaxMode mode){return ClassifyMood(recovery,mode==WorkRelaxMode.Relax?WorkRelaxAttributionMode.Relax:WorkRelaxAttributionMode.Work);}
internal static WorkRelaxAttributionMode ClassifyAchievement(WorkRelaxLedgerRecovery recovery,WorkRelaxMode mode){return ClassifyAchievement(recovery,mode==WorkRelaxMode.Relax?WorkRelaxAttributionMode.Relax:WorkRelaxAttributionMode.Work);}
internal static void MarkMoodInitialized(WorkRelaxLedgerRecovery recovery){recovery.MoodBaselineInitialized=true;}
internal static void MarkAchievementInitialized(WorkRelaxLedgerRecovery recovery){recovery.AchievementBaselineInitialized=true;}
}
internal static class WorkRelaxObservationRefreshPolicy{
/// <summary>
/// Returns null and leaves the flag untouched when the source is unavailable, so the baseline stays
/// unset until a refresh actually reads the source.
/// </summary>
internal static WorkRelaxAttributionMode? BeginMoodRefresh(WorkRelaxLedgerRecovery recovery,bool sourceAvailable,WorkRelaxMode mode){if(!sourceAvailable)return null;var classification=WorkRelaxObservationBaselinePolicy.ClassifyMood(recovery,mode);WorkRelaxObservationBaselinePolicy.MarkMoodInitialized(recovery);return classification;}
internal static WorkRelaxAttributionMode? BeginAchievementRefresh(WorkRelaxLedgerRecovery recovery,bool sourceAvailable,WorkRelaxMode mode){if(!sourceAvailable)return null;var classification=WorkRelaxObservationBaselinePolicy.ClassifyAchievement(recovery,mode);WorkRelaxObservationBaselinePolicy.MarkAchievementInitialized(recovery);return classification;}
}
}
