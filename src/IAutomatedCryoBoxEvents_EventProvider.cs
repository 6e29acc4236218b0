namespace IomAutomatedCryoBoxRCW
{
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// The other part of the event provider: the interface's events, which hand every handler to
    /// the add_ and remove_ methods, and the clean-up that Dispose runs.
    /// </summary>
    internal sealed partial class IAutomatedCryoBoxEvents_EventProvider
    {
        event IAutomatedCryoBoxEvents_StateChangedEventHandler IAutomatedCryoBoxEvents_Event.StateChanged
        {
            add
            {
                this.add_StateChanged(value);
            }
            remove
            {
                this.remove_StateChanged(value);
            }
        }

        event IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler IAutomatedCryoBoxEvents_Event.RestrictionsChanged
        {
            add
            {
                this.add_RestrictionsChanged(value);
            }
            remove
            {
                this.remove_RestrictionsChanged(value);
            }
        }

        /// <summary>
        /// Unadvises every sink still advised and releases the connection point, under the same
        /// lock as add and remove. With no connection point nothing is subscribed.
        /// </summary>
        private void UnadviseAll()
        {
            try
            {
                Monitor.Enter(this);
                if (this.m_ConnectionPoint != null)
                {
                    foreach (IAutomatedCryoBoxEvents_SinkHelper helper in this.m_aEventSinkHelpers)
                    {
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
