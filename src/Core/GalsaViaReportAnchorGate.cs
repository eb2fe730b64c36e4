/*
 * Decides whether the GalsaVia report may switch on, from six anchor flags. GalsaViaReportAnchors
 * folds the flags into Complete, which is true only when all six are set.
 * GalsaViaReportAnchorGate.TryEnable stores that result in GalsaViaPanelOwnedSeparately and
 * returns it. It runs the logging callback at most once per gate instance, on the first incomplete
 * check.
 */
using System;
namespace GalsaVia.QoLTweaks.Core{
internal static class GalsaViaReportPrivacyPolicy
{
    internal static bool IsAllowedJournalMember(string memberName)
    {
        // Only the exact, case-sensitive names Feel and Time pass; any other name, including null,
        // is rejected.
        return string.Equals(memberName, "Feel", StringComparison.Ordinal) || string.Equals(memberName, "Time", StringComparison.Ordinal);
    }
}
internal readonly struct GalsaViaReportAnchors{internal GalsaViaReportAnchors(bool statisticManager,bool reportRoot,bool reportTab,bool lifecycle,bool button,bool writableLabel){StatisticManager=statisticManager;ReportRoot=reportRoot;ReportTab=reportTab;Lifecycle=lifecycle;Button=button;WritableLabel=writableLabel;}internal bool StatisticManager{get;}internal bool ReportRoot{get;}internal bool ReportTab{get;}internal bool Lifecycle{get;}internal bool Button{get;}internal bool WritableLabel{get;}internal bool Complete=>StatisticManager&&ReportRoot&&ReportTab&&Lifecycle&&Button&&WritableLabel;}
internal sealed class GalsaViaReportAnchorGate{private bool _logged;internal bool NativeReportEnabled=>true;internal bool GalsaViaPanelOwnedSeparately{get;private set;}internal bool TryEnable(GalsaViaReportAnchors anchors,Action logOnce){GalsaViaPanelOwnedSeparately=anchors.Complete;if(!anchors.Complete&&!_logged){_logged=true;logOnce?.Invoke();}return anchors.Complete;}}
}
