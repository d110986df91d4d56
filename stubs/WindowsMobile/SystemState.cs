// Stand-in for Microsoft.WindowsMobile.Status (the device's system state notifications). There is
// no phone here: a state changes only when Change is called, as a test does to raise an
// incoming call.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsMobile.Status
{
    public enum SystemProperty
    {
        PhoneIncomingCall,
        PhoneIncomingCallerNumber
    }

    public class ChangeEventArgs : EventArgs
    {
        private object newValue;

        public ChangeEventArgs(object newValue)
        {
            this.newValue = newValue;
        }

        public object NewValue
        {
            get { return newValue; }
        }
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    public class SystemState
    {
        private static List<WeakReference> states = new List<WeakReference>();
        private SystemProperty property;

        public event ChangeEventHandler Changed;

        public SystemState(SystemProperty property)
        {
            this.property = property;
            lock (states)
            {
                states.Add(new WeakReference(this));
            }
        }

        /// <summary>
        /// Sets a property to a new value and raises Changed on every state that watches it.
        /// </summary>
        public static void Change(SystemProperty property, object newValue)
        {
            List<SystemState> watching = new List<SystemState>();
            lock (states)
            {
                states.RemoveAll(delegate(WeakReference r) { return !r.IsAlive; });
                foreach (WeakReference r in states)
                {
                    SystemState state = r.Target as SystemState;
                    if (state != null && state.property == property)
                        watching.Add(state);
                }
            }
            foreach (SystemState state in watching)
            {
                if (state.Changed != null)
                    state.Changed(state, new ChangeEventArgs(newValue));
            }
        }
    }
}
