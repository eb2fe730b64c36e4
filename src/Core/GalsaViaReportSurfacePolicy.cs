/*
 * Holds fixed report texts and display orders, and a presenter for the report's one-line status
 * message. The presenter lets the result of a user action survive the loading message that a
 * following data refresh would otherwise show.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace GalsaVia.QoLTweaks.Core{
internal static class GalsaViaReportSurfacePolicy{
internal const string QolFallbackLabel="Open GalsaVia Report";
internal const string FailOpenDiagnostic="GalsaVia Report is off for this game version; the game's Report still works. (Report screen parts not found.)";
internal const string LifecycleFailOpenDiagnostic="GalsaVia Report is off for this game version; the game's Report still works. (OpenStatisticsPanel not found.)";
internal static IReadOnlyList<string> FilterOrder{get;}=new ReadOnlyCollection<string>(new[]{"ALL","WORK","RELAX","UNCLASSIFIED"});
internal static IReadOnlyList<string> SectionOrder{get;}=new ReadOnlyCollection<string>(new[]{"Overview","Activity Snapshot","Detailed Analysis","Journal Mood Check-ins","Achievements","Classification History"});
}
/// <summary>
/// A non-blank ShowActionResult marks a result as pending. While it is pending,
/// BeginProjectionRefresh keeps that text on screen. CompleteProjectionRefresh then appends the
/// warning and, only on failure, the failure reason, and clears the flag. Without a pending result,
/// the text becomes the warning plus either the success line or the failure reason. Join drops
/// blank parts, trims each part and removes exact duplicates. For example, "Moved 5 minutes."
/// followed by a successful refresh with no warning stays "Moved 5 minutes.".
/// </summary>
internal sealed class GalsaViaReportStatusPresenter{private const string InitialStatus="Press Refresh to load your stats.";private const string RefreshSuccess="Up to date. Your game stats were not changed.";private bool _actionResultPending;internal string Text{get;private set;}=InitialStatus;internal void BeginProjectionRefresh(){if(!_actionResultPending)Text="Loading your Journal, achievements and game stats...";}internal void ShowActionResult(string result){Text=(result??string.Empty).Trim();_actionResultPending=Text.Length>0;}internal void CompleteProjectionRefresh(bool succeeded,string warning,string failureReason){var projection=succeeded?RefreshSuccess:(failureReason??string.Empty).Trim();if(_actionResultPending){Text=Join(Text,warning,succeeded?string.Empty:projection);_actionResultPending=false;return;}Text=Join(warning,projection);}private static string Join(params string[] parts){return string.Join(" ",parts.Where(part=>!string.IsNullOrWhiteSpace(part)).Select(part=>part.Trim()).Distinct(System.StringComparer.Ordinal));}}
}
