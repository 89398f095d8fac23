/*
 * Raises collection-change notifications on the thread of a subscribing UI object. When called off
 * that thread, it re-enters itself through that object's dispatcher; otherwise it calls each
 * handler in order. Any exception is logged and swallowed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace	FenbeRia
{
public class MTObservableCollection<T>: ObservableCollection<T> { 
    public override event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e) {
		var eh = CollectionChanged;
        try{
            if (eh != null) {
                // Only the first handler whose target is a DispatcherObject decides the thread,
                // and other handlers are ignored here.
                var dispatcher = (from NotifyCollectionChangedEventHandler nh in eh.GetInvocationList()
                                  let dpo = nh.Target as DispatcherObject
                                  where (dpo != null)
                                  select dpo.Dispatcher).FirstOrDefault();

                if (dispatcher != null && !dispatcher.CheckAccess()) {
                    // Invoke blocks until the re-entered call, which now passes CheckAccess, has
                    // run the handlers.
                    dispatcher.Invoke(DispatcherPriority.DataBind, (Action)(() => OnCollectionChanged(e)));
                }
                else {
                    foreach (var handler in eh.GetInvocationList()) {
                        var evh = (handler as NotifyCollectionChangedEventHandler);
                        evh(this, e);
                    }
                }
            }
        }
        catch(Exception ex){
            Logger.Instance.Debug("OnCollectionChanged(): " + ex.Message);
        }
    }
}
}
