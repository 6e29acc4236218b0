/*
 * Exposes a COM cryo box component to .NET: callers create it through the coclass interface, call
 * Insert and Retract, and subscribe to StateChanged and RestrictionsChanged. Each subscription
 * goes through the event provider, which finds the component's connection point for the events
 * interface on first use and advises one sink helper per handler. The component then calls those
 * sinks, and each sink forwards the call to its stored delegate. Removing the last handler
 * releases the connection point, so the next subscription looks it up again. Add and remove are
 * serialized by locking on the provider.
 */
namespace IomAutomatedCryoBoxRCW
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    /// <summary>
    /// Carries the same six names and numbers as enAutomatedCryoBoxState, but it is a separate
    /// type, so moving a value between the two needs a cast.
    /// </summary>
    public enum __MIDL___MIDL_itf_IomAutomatedCryoBox_0000_0000_0001
    {
        enAutomatedCryoBoxState_Inserted = 0,
        enAutomatedCryoBoxState_Retracted = 1,
        enAutomatedCryoBoxState_Inserting = 2,
        enAutomatedCryoBoxState_Retracting = 3,
        enAutomatedCryoBoxState_Error = 4,
        enAutomatedCryoBoxState_Offline = 5,
    }

    /// <summary>
    /// The state reported through StateChanged; the numbers 0 to 5 are what crosses the COM
    /// boundary, so they must not be renumbered.
    /// </summary>
    public enum enAutomatedCryoBoxState
    {
        enAutomatedCryoBoxState_Inserted = 0,
        enAutomatedCryoBoxState_Retracted = 1,
        enAutomatedCryoBoxState_Inserting = 2,
        enAutomatedCryoBoxState_Retracting = 3,
        enAutomatedCryoBoxState_Error = 4,
        enAutomatedCryoBoxState_Offline = 5,
    }

    /// <summary>
    /// Callback interface the COM component calls; as an IUnknown-based interface it is called by
    /// vtable slot, so the order of its methods must match the component's layout.
    /// </summary>
    [ComImport, Guid("832203EA-6A9C-4154-B37C-924179B94CB6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IAutomatedCryoBoxEvents
    {
        /// <summary>
        /// Called with the new state; the sink helper passes it on unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StateChanged([In, ComAliasName("IomAutomatedCryoBoxRCW.enAutomatedCryoBoxState")] enAutomatedCryoBoxState val);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RestrictionsChanged([In] bool val);
    }

    /// <summary>
    /// Shares its GUID with the CAutomatedCryoBox coclass interface, which derives from it.
    /// </summary>
    [ComImport, Guid("F4C07F40-1DC7-45DA-9821-6993949A9D93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IAutomatedCryoBox
    {
        /// <summary>
        /// No PreserveSig is set, so a failing HRESULT from the component arrives as a .NET
        /// exception instead of a return code.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Insert();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Retract();
    }

    /// <summary>
    /// ComSourceInterfaces names the events interface, which is how the runtime ties this class's
    /// events to IAutomatedCryoBoxEvents_Event and its provider.
    /// </summary>
    [ComImport, Guid("FAF6BF1D-8DCE-4240-AFB5-75BED5F38520"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("IomAutomatedCryoBoxRCW.IAutomatedCryoBoxEvents\0\0")]
    public class CAutomatedCryoBoxClass : IAutomatedCryoBox, CAutomatedCryoBox, IAutomatedCryoBoxEvents_Event
    {
        /// <summary>
        /// The runtime supplies the body and forwards the call to the COM object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Insert();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Retract();
        /// <summary>
        /// Adding or removing a handler is runtime-supplied and ends in the provider's add_ and
        /// remove_ methods.
        /// </summary>
        [method: MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern event IAutomatedCryoBoxEvents_StateChangedEventHandler StateChanged;
        [method: MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern event IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler RestrictionsChanged;
    }

    /// <summary>
    /// The coclass interface: <c>new CAutomatedCryoBox()</c> creates the COM component through
    /// CAutomatedCryoBoxClass.
    /// </summary>
    [ComImport, Guid("F4C07F40-1DC7-45DA-9821-6993949A9D93"), CoClass(typeof(CAutomatedCryoBoxClass))]
    public interface CAutomatedCryoBox : IAutomatedCryoBox, IAutomatedCryoBoxEvents_Event
    {
    }

    /// <summary>
    /// The .NET events of the IAutomatedCryoBoxEvents source interface. The runtime serves them
    /// through the event provider named here.
    /// </summary>
    [ComEventInterface(typeof(IAutomatedCryoBoxEvents), typeof(IAutomatedCryoBoxEvents_EventProvider)), ComVisible(false)]
    public interface IAutomatedCryoBoxEvents_Event
    {
        event IAutomatedCryoBoxEvents_StateChangedEventHandler StateChanged;
        event IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler RestrictionsChanged;
    }

    /// <summary>
    /// Kept off COM; only .NET subscribers see this delegate type.
    /// </summary>
    [ComVisible(false)]
    public delegate void IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler([In] bool val);

    [ComVisible(false)]
    public delegate void IAutomatedCryoBoxEvents_StateChangedEventHandler([In, ComAliasName("IomAutomatedCryoBoxRCW.enAutomatedCryoBoxState")] enAutomatedCryoBoxState val);

    /// <summary>
    /// Each instance carries one subscriber's delegate and is advised to the connection point on
    /// its own.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class IAutomatedCryoBoxEvents_SinkHelper : IAutomatedCryoBoxEvents
    {
        /// <summary>
        /// Only one of the two delegate fields is set per helper, so a helper silently ignores the
        /// other event.
        /// </summary>
        public IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler m_RestrictionsChangedDelegate;
        public IAutomatedCryoBoxEvents_StateChangedEventHandler m_StateChangedDelegate;
        /// <summary>
        /// Cookie returned by Advise; remove passes it to Unadvise to detach exactly this helper.
        /// </summary>
        public int m_dwCookie;

        internal IAutomatedCryoBoxEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_StateChangedDelegate = null;
            this.m_RestrictionsChangedDelegate = null;
        }

        /// <summary>
        /// A helper made for a StateChanged subscriber still receives RestrictionsChanged calls and
        /// drops them here.
        /// </summary>
        public void RestrictionsChanged(bool val)
        {
            // Also covers the short gap after Advise and before the delegate is stored, when a
            // call would find it null.
            if (this.m_RestrictionsChangedDelegate != null)
            {
                this.m_RestrictionsChangedDelegate(val);
            }
        }

        public void StateChanged(enAutomatedCryoBoxState val)
        {
            if (this.m_StateChangedDelegate != null)
            {
                this.m_StateChangedDelegate(val);
            }
        }
    }

    internal sealed partial class IAutomatedCryoBoxEvents_EventProvider : IAutomatedCryoBoxEvents_Event, IDisposable
    {
        /// <summary>
        /// Holds one helper per subscription, in add order; null until Init and again after the
        /// last removal.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Weak, so the provider does not keep the COM object alive by itself.
        /// </summary>
        private WeakReference m_wkConnectionPointContainer;

        public void add_RestrictionsChanged(IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler handler)
        {
            try
            {
                // Locking on the provider keeps the lookup, Advise and list update atomic with
                // respect to remove.
                Monitor.Enter(this);
                if (this.m_ConnectionPoint == null)
                {
                    // Runs on the first subscription and again after the last handler was removed.
                    this.Init();
                }
                IAutomatedCryoBoxEvents_SinkHelper helper = new IAutomatedCryoBoxEvents_SinkHelper();
                // Advise writes the cookie straight into the helper; if it throws, the helper is
                // never listed and the lock is still released.
                this.m_ConnectionPoint.Advise(helper, out helper.m_dwCookie);
                // A null handler still gets an advised helper, whose calls then do nothing.
                helper.m_RestrictionsChangedDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void add_StateChanged(IAutomatedCryoBoxEvents_StateChangedEventHandler handler)
        {
            try
            {
                Monitor.Enter(this);
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                IAutomatedCryoBoxEvents_SinkHelper helper = new IAutomatedCryoBoxEvents_SinkHelper();
                this.m_ConnectionPoint.Advise(helper, out helper.m_dwCookie);
                helper.m_StateChangedDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public IAutomatedCryoBoxEvents_EventProvider(object container)
        {
            // The cast throws InvalidCastException if the object is not a connection point
            // container.
            this.m_wkConnectionPointContainer = new WeakReference((IConnectionPointContainer) container, false);
        }

        public void Dispose()
        {
            this.UnadviseAll();
            // Tells the runtime to skip any finalizer for this provider.
            GC.SuppressFinalize(this);
        }

        private void Init()
        {
            // The connection point is looked up by the events interface's GUID.
            Guid riid = typeof(IAutomatedCryoBoxEvents).GUID;
            ((IConnectionPointContainer)this.m_wkConnectionPointContainer.Target).FindConnectionPoint(ref riid, out this.m_ConnectionPoint);
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void remove_RestrictionsChanged(IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler handler)
        {
            try
            {
                Monitor.Enter(this);
                if (this.m_aEventSinkHelpers != null)
                {
                    // Count is taken before removal so the later check can tell whether this was
                    // the last helper.
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if (0 < count)
                    {
                        do
                        {
                            IAutomatedCryoBoxEvents_SinkHelper helper = (IAutomatedCryoBoxEvents_SinkHelper) this.m_aEventSinkHelpers[index];
                            // Delegate equality compares target and method, so only the first
                            // helper matching the handler is removed, one per call.
                            if ((helper.m_RestrictionsChangedDelegate != null) && helper.m_RestrictionsChangedDelegate.Equals(handler))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // Example: with one helper, count is 1, so the connection point is
                                // released and the list dropped; with two, count is 2 and both
                                // stay.
                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            index++;
                        }
                        while (index < count);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void remove_StateChanged(IAutomatedCryoBoxEvents_StateChangedEventHandler handler)
        {
            try
            {
                Monitor.Enter(this);
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if (0 < count)
                    {
                        do
                        {
                            IAutomatedCryoBoxEvents_SinkHelper helper = (IAutomatedCryoBoxEvents_SinkHelper) this.m_aEventSinkHelpers[index];
                            // Same matching as remove_RestrictionsChanged: a handler added twice
                            // needs two removals.
                            if ((helper.m_StateChangedDelegate != null) && helper.m_StateChangedDelegate.Equals(handler))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if (count <= 1)
                                {
                                    // Releasing here means a later add calls Init for a fresh
                                    // connection point and list.
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            index++;
                        }
                        while (index < count);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
