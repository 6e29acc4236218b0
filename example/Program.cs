namespace IomAutomatedCryoBoxRCW.Example
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Creates the box, prints its events and runs the commands named in the arguments, insert and
    /// retract, in order.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            CAutomatedCryoBox box = new CAutomatedCryoBox();
            // Mono has no COM event binding. This is what the .NET Framework runtime does on
            // box.StateChanged += handler: it creates the event provider that the event interface
            // names, with the box as its container, and adds the handler through that interface.
            ComEventInterfaceAttribute binding = (ComEventInterfaceAttribute) Attribute.GetCustomAttribute(typeof(IAutomatedCryoBoxEvents_Event), typeof(ComEventInterfaceAttribute));
            IAutomatedCryoBoxEvents_Event events = (IAutomatedCryoBoxEvents_Event) Activator.CreateInstance(binding.EventProvider, box);
            IAutomatedCryoBoxEvents_StateChangedEventHandler onStateChanged = val => Console.WriteLine("StateChanged: " + val);
            IAutomatedCryoBoxEvents_RestrictionsChangedEventHandler onRestrictionsChanged = val => Console.WriteLine("RestrictionsChanged: " + val);
            events.StateChanged += onStateChanged;
            events.RestrictionsChanged += onRestrictionsChanged;
            foreach (string command in args)
            {
                if (command == "insert")
                {
                    box.Insert();
                }
                else if (command == "retract")
                {
                    box.Retract();
                }
                else
                {
                    Console.Error.WriteLine("Unknown command: " + command);
                }
            }
            events.StateChanged -= onStateChanged;
            events.RestrictionsChanged -= onRestrictionsChanged;
            ((IDisposable) events).Dispose();
        }
    }
}
