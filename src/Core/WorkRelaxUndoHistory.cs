/*
 * Finds which work/relax reclassifications can still be undone and builds the corrections that
 * undo them. Corrections are ledger events whose Source starts with "Move:" or "Undo:". An undo
 * event points back at a move through TargetEventId, or at a whole batch through TargetBatchId.
 * Batch undo uses each metric's effective balance from GalsaViaReportProjection, carried forward
 * between steps.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace GalsaVia.QoLTweaks.Core{
internal sealed class WorkRelaxCorrectionBatch { internal WorkRelaxCorrectionBatch(string batchId,string targetBatchId,IReadOnlyList<WorkRelaxCorrection> corrections){BatchId=batchId;TargetBatchId=targetBatchId;Corrections=corrections;} internal string BatchId{get;} internal string TargetBatchId{get;} internal IReadOnlyList<WorkRelaxCorrection> Corrections{get;} }
internal static class WorkRelaxUndoHistoryPolicy{
/// <summary>
/// Sorts newest first and collects the TargetEventId of every "Undo:" event. It returns the newest
/// "Move:" event whose EventId is not among them, or null when there is none.
/// </summary>
internal static WorkRelaxLedgerEvent FindNextUndoable(IEnumerable<WorkRelaxLedgerEvent> corrections){var ordered=corrections.OrderByDescending(item=>item.UtcTicks).ToArray();var undone=new HashSet<string>(ordered.Where(item=>(item.Source??string.Empty).StartsWith("Undo:",StringComparison.Ordinal)).Select(item=>item.TargetEventId??string.Empty),StringComparer.Ordinal);return ordered.FirstOrDefault(item=>(item.Source??string.Empty).StartsWith("Move:",StringComparison.Ordinal)&&!undone.Contains(item.EventId));}
/// <summary>
/// The text after the five-character "Move:" prefix is split on "-&gt;". For example,
/// "Move:Work-&gt;Relax" yields Work and Relax, parsed case-insensitively. These become the from
/// and to modes of a correction with the original metric and amount. WorkRelaxCorrectionPolicy.Undo
/// then turns it into the returned correction.
/// </summary>
internal static WorkRelaxCorrection CreateUndo(ModeAllocation balance,WorkRelaxLedgerEvent original,string targetId){var token=(original.Source??string.Empty).Substring(5).Split(new[]{"->"},StringSplitOptions.None);var correction=new WorkRelaxCorrection(original.MetricKey,(WorkRelaxAttributionMode)Enum.Parse(typeof(WorkRelaxAttributionMode),token[0],true),(WorkRelaxAttributionMode)Enum.Parse(typeof(WorkRelaxAttributionMode),token[1],true),original.Amount,original.TargetEventId??string.Empty,false);return WorkRelaxCorrectionPolicy.Undo(original.MetricKey,balance,correction,targetId).Correction;}
/// <summary>
/// Groups "Move:" events by BatchId, or by EventId when BatchId is blank. It skips groups named as
/// a TargetBatchId by any "Undo:" event and groups whose metrics are all derived. It returns the
/// group with the latest timestamp, its events kept oldest first, or null when none is left.
/// </summary>
internal static IReadOnlyList<WorkRelaxLedgerEvent> FindNextUndoableBatch(IEnumerable<WorkRelaxLedgerEvent> corrections){var ordered=corrections.OrderBy(item=>item.UtcTicks).ToArray();var undone=new HashSet<string>(ordered.Where(item=>(item.Source??string.Empty).StartsWith("Undo:",StringComparison.Ordinal)).Select(item=>item.TargetBatchId??string.Empty),StringComparer.Ordinal);return ordered.Where(item=>(item.Source??string.Empty).StartsWith("Move:",StringComparison.Ordinal)).GroupBy(item=>string.IsNullOrWhiteSpace(item.BatchId)?item.EventId:item.BatchId,StringComparer.Ordinal).Where(group=>!undone.Contains(group.Key)).Where(group=>!group.All(item=>WorkRelaxMetricCatalog.IsDerived(item.MetricKey))).OrderByDescending(group=>group.Max(item=>item.UtcTicks)).Select(group=>(IReadOnlyList<WorkRelaxLedgerEvent>)group.ToArray()).FirstOrDefault();}
/// <summary>
/// The target id is the first non-blank BatchId in the batch, otherwise the first event's EventId,
/// matching the grouping key used above. Each metric's balance is fetched once, then replaced after
/// every reclassification. So a second move on the same metric is undone against the balance left
/// by the first undo.
/// </summary>
internal static WorkRelaxCorrectionBatch CreateUndoBatch(IEnumerable<WorkRelaxLedgerEvent> events,IEnumerable<WorkRelaxLedgerEvent> corrections,IReadOnlyList<WorkRelaxLedgerEvent> originalBatch){var correctionList=corrections.ToArray();var undoBatchId=originalBatch.Select(item=>item.BatchId).FirstOrDefault(item=>!string.IsNullOrWhiteSpace(item))??originalBatch[0].EventId;var batchId="batch-"+Guid.NewGuid().ToString("N");var balances=new Dictionary<string,ModeAllocation>(StringComparer.Ordinal);var result=new List<WorkRelaxCorrection>();foreach(var original in originalBatch){var balance=balances.TryGetValue(original.MetricKey,out var cached)?cached:GalsaViaReportProjection.EffectiveBalance(original.MetricKey,events,correctionList);var undo=CreateUndo(balance,original,original.EventId);var next=WorkRelaxCorrectionPolicy.Reclassify(undo.MetricKey,balance,undo.FromMode,undo.ToMode,undo.Amount,undo.TargetEventId);balances[original.MetricKey]=next.Balance;result.Add(undo);}return new WorkRelaxCorrectionBatch(batchId,undoBatchId,new System.Collections.ObjectModel.ReadOnlyCollection<WorkRelaxCorrection>(result));}
}
}
