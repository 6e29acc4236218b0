/*
 * Tests that drive a CAutomatedCryoBox through the event provider built in the constructor and
 * check which event values reach the handlers. Each test subscribes or unsubscribes the stored
 * handlers, calls Insert or Retract and compares the shared received list with the expected
 * sequence. xUnit builds a new instance for each test, so every test starts with a new box,
 * provider and empty list.
 */
namespace IomAutomatedCryoBoxRCW.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Xunit;

    public class CryoBoxTests
    {
        private readonly CAutomatedCryoBox box = new CAutomatedCryoBox();
        private readonly IAutomatedCryoBoxEvents_Event events;
        private readonly List<object> received = new List<object>();
        /// <summary>
        /// The handlers are kept in fields so that the same delegate instance goes to both += and
        /// -=, which is what removal matches on.
        /// </summary>
        private readonly IAutomatedCryoBoxEvents_StateChangedEventHandler onStateChanged;
        private readonly IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler onRestrictionsChanged;

        public CryoBoxTests()
        {
            // What the .NET Framework runtime does on box.StateChanged += handler, which Mono lacks:
            // the event provider that the event interface names, with the box as its container.
            ComEventInterfaceAttribute binding = (ComEventInterfaceAttribute) Attribute.GetCustomAttribute(typeof(IAutomatedCryoBoxEvents_Event), typeof(ComEventInterfaceAttribute));
            this.events = (IAutomatedCryoBoxEvents_Event) Activator.CreateInstance(binding.EventProvider, this.box);
            // Both handlers append to the one list, boxed as object, so it records the values in
            // the order they were raised.
            this.onStateChanged = val => this.received.Add(val);
            this.onRestrictionsChanged = val => this.received.Add(val);
        }

        [Fact]
        public void InsertReportsInsertingThenInserted()
        {
            this.events.StateChanged += this.onStateChanged;
            this.box.Insert();
            Assert.Equal(new object[] { enAutomatedCryoBoxState.enAutomatedCryoBoxState_Inserting, enAutomatedCryoBoxState.enAutomatedCryoBoxState_Inserted }, this.received);
        }

        [Fact]
        public void RetractReportsRetractingThenRetracted()
        {
            this.events.StateChanged += this.onStateChanged;
            this.box.Retract();
            Assert.Equal(new object[] { enAutomatedCryoBoxState.enAutomatedCryoBoxState_Retracting, enAutomatedCryoBoxState.enAutomatedCryoBoxState_Retracted }, this.received);
        }

        [Fact]
        public void RestrictionsChangedHandlerGetsOnlyRestrictions()
        {
            this.events.RestrictionsChanged += this.onRestrictionsChanged;
            this.box.Insert();
            // StateChanged is not subscribed here, so the list holds only the restriction values
            // that Insert raises.
            Assert.Equal(new object[] { true, false }, this.received);
        }

        [Fact]
        public void RemovedHandlerGetsNothingUntilAddedAgain()
        {
            this.events.StateChanged += this.onStateChanged;
            this.events.StateChanged -= this.onStateChanged;
            this.box.Insert();
            Assert.Empty(this.received);
            // The earlier Insert added nothing, so the count of 2 comes only from Retract's two
            // states.
            this.events.StateChanged += this.onStateChanged;
            this.box.Retract();
            Assert.Equal(2, this.received.Count);
        }

        [Fact]
        public void HandlerAddedTwiceIsRemovedTwice()
        {
            this.events.RestrictionsChanged += this.onRestrictionsChanged;
            this.events.RestrictionsChanged += this.onRestrictionsChanged;
            this.events.RestrictionsChanged -= this.onRestrictionsChanged;
            this.box.Insert();
            // Two adds and one remove leave one subscription, so each value arrives once rather
            // than twice.
            Assert.Equal(new object[] { true, false }, this.received);
            this.events.RestrictionsChanged -= this.onRestrictionsChanged;
            this.box.Insert();
            // The second remove drops the last subscription, so the second Insert leaves the count
            // at 2.
            Assert.Equal(2, this.received.Count);
        }

        [Fact]
        public void RemovingWhatWasNotAddedChangesNothing()
        {
            // Removing a handler that was never added must neither throw nor disturb the
            // subscription added next.
            this.events.StateChanged -= this.onStateChanged;
            this.events.RestrictionsChanged += this.onRestrictionsChanged;
            this.events.StateChanged -= this.onStateChanged;
            // This lambda is a different delegate from the field's, so removing it leaves
            // onRestrictionsChanged subscribed.
            this.events.RestrictionsChanged -= val => this.received.Add(val);
            this.box.Insert();
            Assert.Equal(new object[] { true, false }, this.received);
        }

        [Fact]
        public void DisposeLetsGoOfEverySink()
        {
            this.events.StateChanged += this.onStateChanged;
            this.events.RestrictionsChanged += this.onRestrictionsChanged;
            ((IDisposable) this.events).Dispose();
            // Dispose has unadvised every sink, so Insert reaches no handler.
            this.box.Insert();
            Assert.Empty(this.received);
        }
    }
}
