/*
 * Schedules when each wound key in a WoundLedger is drained, remembering the next due time per
 * key.
 */
using System.Collections.Generic; using System.Linq;
namespace EpicLootCustomEffects;
public sealed class WoundClock
{
   private readonly Dictionary<string,double> next=new Dictionary<string,double>();
   public void Reset() { next.Clear(); }
   public List<WoundPayment> DrainDue(WoundLedger ledger,double now,double interval)
   {
      var result=new List<WoundPayment>();
      // Non-finite times or a non-positive interval drain nothing.
      if(!WoundLedger.Finite(now)||!WoundLedger.Finite(interval)||interval<=0) return result;
      var active=new HashSet<string>(ledger.Windows.Select(w=>w.Key));
      // Due times for keys no longer in the ledger are dropped.
      foreach(var key in next.Keys.ToArray()) if(!active.Contains(key)) next.Remove(key);
      foreach(var key in active)
      {
         if(next.TryGetValue(key,out var due) && now<due) continue;
         result.AddRange(ledger.Drain(now,key));
         var windows=ledger.Windows.Values.Where(w=>w.Key==key).ToArray();
         // The next due time is the earlier of one interval away and the soonest remaining window
         // end: now 10, interval 1 and a window ending at 10.4 give 10.4.
         if(windows.Length==0) next.Remove(key); else next[key]=System.Math.Min(now+interval,windows.Min(w=>w.End));
      }
      return result;
   }
}
