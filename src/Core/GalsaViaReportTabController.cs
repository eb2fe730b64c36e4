/*
 * Switches a report surface between the native view and the GalsaVia view through caller-supplied
 * callbacks, and tracks controllers by integer key. A controller's liveness comes from an injected
 * predicate, always true with the four-argument constructor. The registry drops controllers whose
 * predicate returns false or throws, on every register, lookup and restore.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace GalsaVia.QoLTweaks.Core{
internal sealed class GalsaViaReportTabController{private readonly Action<bool> _native,_qol;private readonly Action _open,_close;private readonly Func<bool> _alive;internal GalsaViaReportTabController(Action<bool> native,Action<bool> qol,Action open,Action close):this(native,qol,open,close,()=>true){}
    private readonly HashSet<int> _attachments = new HashSet<int>();
internal GalsaViaReportTabController(Action<bool> native,Action<bool> qol,Action open,Action close,Func<bool> alive){_native=native;_qol=qol;_open=open;_close=close;_alive=alive;}internal bool IsAlive=>_alive();
    /// <summary>
    /// Returns true only the first time a given id is claimed on this controller; later claims of
    /// the same id return false.
    /// </summary>
    internal bool TryClaimAttachment(int id)
    {
        return _attachments.Add(id);
    }
/// <summary>
/// SelectGalsaVia hides native before showing GalsaVia, then runs the open callback. SelectNative
/// hides GalsaVia, shows native, then runs close. Close and Reopen both simply return to the native
/// view.
/// </summary>
internal void SelectGalsaVia(){_native(false);_qol(true);_open();}internal void SelectNative(){_qol(false);_native(true);_close();}internal void Close(){SelectNative();}internal void Reopen(){SelectNative();}
    /// <summary>
    /// Returns false without calling any callback when the controller is not alive. It also returns
    /// false when any callback throws, swallowing the exception.
    /// </summary>
    internal bool TryRestoreNative()
    {
        try
        {
            if (!IsAlive)
                return false;
            SelectNative();
            return true;
        }
        catch { return false; }
    }
}
/// <summary>
/// RestoreAll prunes before and after restoring, so controllers that die during the restore are
/// removed. It iterates over array snapshots because Prune removes entries from the dictionary. The
/// count returned covers only controllers whose TryRestoreNative succeeded.
/// </summary>
internal sealed class GalsaViaReportControllerRegistry{private readonly System.Collections.Generic.Dictionary<int, GalsaViaReportTabController> _items = new System.Collections.Generic.Dictionary<int, GalsaViaReportTabController>();internal int Count=>_items.Count;internal void Register(int key,GalsaViaReportTabController controller){Prune();_items[key]=controller;}internal bool TryGet(int key,out GalsaViaReportTabController controller){Prune();return _items.TryGetValue(key,out controller);}internal void Prune(){foreach(var dead in _items.Where(item=>!SafeAlive(item.Value)).Select(item=>item.Key).ToArray())_items.Remove(dead);}internal int RestoreAll(){Prune();int restored=0;foreach(var controller in _items.Values.ToArray())if(controller.TryRestoreNative())restored++;Prune();return restored;}private static bool SafeAlive(GalsaViaReportTabController controller){try{return controller.IsAlive;}catch{return false;}}}
}
