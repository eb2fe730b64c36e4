/*
 * Builds human-readable labels for metric keys and a fixed list of allocation choices shown in the
 * report. GalsaViaMetricPresentation turns a key into a friendly name and unit word.
 * GalsaViaAllocationCatalog builds its option list once, when the type is first used, and returns
 * that same read-only list on every access.
 */
using System.Collections.Generic;using System.Collections.ObjectModel;using System.Linq;
namespace GalsaVia.QoLTweaks.Core{internal sealed class GalsaViaAllocationOption{internal GalsaViaAllocationOption(string key,string label){MetricKey=key;Label=label;}internal string MetricKey{get;}internal string Label{get;}}
/// <summary>
/// FriendlyLabel checks three cases in order. "Mood:3" becomes the journal mood label for 3.
/// "FocusSessionsPerDay[2]" drops its 20-character prefix and the bracket, giving "Pomodoro
/// sessions - weekday 2". A key found in the fixed table maps directly. Any other key is split
/// before each capital after the first, so "ReadFocusCount" becomes "Read activity starts".
/// UnitLabel treats every unit other than Seconds or Minutes as "count".
/// </summary>
internal static class GalsaViaMetricPresentation{internal static string FriendlyLabel(string key){if(key.StartsWith("Mood:",System.StringComparison.Ordinal)&&int.TryParse(key.Substring(5),out var mood))return GalsaViaJournalMoodPresentation.Label(mood);if(key.StartsWith("FocusSessionsPerDay[",System.StringComparison.Ordinal))return "Pomodoro sessions - weekday "+key.Substring(20).TrimEnd(']');var names=new Dictionary<string,string>(System.StringComparer.Ordinal){["TotalFocusDuration"]="Pomodoro time",["TodayFocusDuration"]="Today's Pomodoro time",["WeekFocusDuration"]="This week's Pomodoro time",["MonthFocusDuration"]="This month's Pomodoro time",["TotalSessionCount"]="Pomodoro sessions",["TodaySessionCount"]="Today's Pomodoro sessions",["WeekFocusCount"]="This week's Pomodoro sessions",["MonthFocusCount"]="This month's Pomodoro sessions",["TotalCompleteSessions"]="Completed Pomodoro sessions",["ToDoCompleted"]="Task checks",["SecondsPlayed"]="Time in app"};return names.TryGetValue(key,out var name)?name:string.Concat(key.Select((character,index)=>index>0&&char.IsUpper(character)?" "+character:character.ToString())).Replace(" Focus Count"," activity starts").Replace(" Focus Duration"," activity time");}internal static string UnitLabel(string key){switch(WorkRelaxMetricCatalog.Get(key).Unit){case WorkRelaxMetricUnit.Seconds:return "seconds";case WorkRelaxMetricUnit.Minutes:return "minutes";default:return "count";}}}
internal static class GalsaViaAllocationCatalog{
internal static IReadOnlyList<GalsaViaAllocationOption> Options{get{return _options;}}
/// <summary>
/// Takes native metrics that are additive and not derived, then all weekday bucket metrics, and
/// labels each as "friendly name (unit)". It then appends five mood options, "Mood:0" through
/// "Mood:4", tagged as Journal check-ins.
/// </summary>
private static IReadOnlyList<GalsaViaAllocationOption> Build(){var options=WorkRelaxMetricCatalog.NativeMetrics.Where(item=>item.IsAdditive&&!item.IsDerived).Concat(WorkRelaxMetricCatalog.WeekdayBucketMetrics).Select(item=>new GalsaViaAllocationOption(item.Key,GalsaViaMetricPresentation.FriendlyLabel(item.Key)+" ("+GalsaViaMetricPresentation.UnitLabel(item.Key)+")")).ToList();for(var mood=0;mood<=4;mood++)options.Add(new GalsaViaAllocationOption("Mood:"+mood,GalsaViaJournalMoodPresentation.Label(mood)+" (Journal check-ins)"));return new ReadOnlyCollection<GalsaViaAllocationOption>(options);}private static readonly IReadOnlyList<GalsaViaAllocationOption> _options=Build();}}
