// Stand-in for the GPIO of Microsoft.SPOT.Hardware (Cpu.Pin, Port, OutputPort, InputPort,
// InterruptPort, NativeEventHandler) on one pin table, Stubs.Board.PinTable. Outputs keep their
// level; an input reads hw/pin-<n> (0 or 1) when the run made that file, else the level a stand-in
// device drives on it (PinTable.Set), else its pull default. Interrupt ports fire on the edge they
// watch, one handler at a time on a dispatch thread, as NETMF does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Stubs.Board;

namespace Microsoft.SPOT.Hardware
{
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);

    public static class Cpu
    {
        public enum Pin { GPIO_NONE = -1 }
    }

    public class Port : IDisposable
    {
        public enum ResistorMode { Disabled = 0, PullDown = 1, PullUp = 2 }

        public enum InterruptMode
        {
            InterruptNone = 0, InterruptEdgeLow = 1, InterruptEdgeHigh = 2, InterruptEdgeBoth = 3,
            InterruptEdgeLevelHigh = 4, InterruptEdgeLevelLow = 5
        }

        protected readonly int pin;

        protected Port(Cpu.Pin pin) { this.pin = (int)pin; }

        public virtual bool Read() { return PinTable.Get(pin); }

        public virtual void Dispose() { }
    }

    public class OutputPort : Port
    {
        private bool level;

        public OutputPort(Cpu.Pin pin, bool initialState) : base(pin) { Write(initialState); }

        public void Write(bool state)
        {
            level = state;
            PinTable.Set(pin, state);
        }

        // An output reads back its own latch.
        public override bool Read() { return level; }
    }

    public class InputPort : Port
    {
        public InputPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor) : base(pin)
        {
            PinTable.SetPull(this.pin, resistor == ResistorMode.PullUp);
        }
    }

    public class InterruptPort : InputPort
    {
        private readonly InterruptMode mode;
        private bool last, armed = true;

        public event NativeEventHandler OnInterrupt;

        public InterruptPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor, InterruptMode interrupt)
            : base(pin, glitchFilter, resistor)
        {
            mode = interrupt;
            last = PinTable.Get(this.pin);
            PinTable.Watch(this);
        }

        internal int Number { get { return pin; } }

        // Called by the table, under its lock, with the pin's present level.
        internal void Observe(bool level)
        {
            if (level == last) return;
            last = level;
            bool edge = mode == InterruptMode.InterruptEdgeBoth
                || (!level && (mode == InterruptMode.InterruptEdgeLow || mode == InterruptMode.InterruptEdgeLevelLow))
                || (level && (mode == InterruptMode.InterruptEdgeHigh || mode == InterruptMode.InterruptEdgeLevelHigh));
            if (!edge || !armed) return;
            // A level interrupt stays off after firing until ClearInterrupt.
            if (mode == InterruptMode.InterruptEdgeLevelLow || mode == InterruptMode.InterruptEdgeLevelHigh) armed = false;
            DateTime time = DateTime.Now;
            PinTable.Dispatch(() =>
            {
                NativeEventHandler handler = OnInterrupt;
                if (handler != null) handler((uint)pin, level ? 1u : 0u, time);
            });
        }

        public void ClearInterrupt() { armed = true; }

        public override void Dispose() { PinTable.Unwatch(this); }
    }
}

namespace Stubs.Board
{
    using Microsoft.SPOT.Hardware;

    /// <summary>The board's pins, for the GPIO stand-ins and the device stand-ins that drive pins.</summary>
    public static class PinTable
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<int, bool> driven = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> pulls = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> fileLevels = new Dictionary<int, bool>();
        private static readonly List<InterruptPort> watchers = new List<InterruptPort>();
        private static readonly BlockingCollection<Action> handlers = new BlockingCollection<Action>();
        private static Thread poller;

        /// <summary>The level of a pin: hw/pin-n when present, else what drives it, else its pull default.</summary>
        public static bool Get(int pin)
        {
            lock (gate)
            {
                string path = Path.Combine("hw", "pin-" + pin);
                if (File.Exists(path))
                {
                    string text = "";
                    try { text = File.ReadAllText(path).Trim(); } catch (IOException) { }
                    // A file being rewritten may read empty for a moment: keep its last level then.
                    if (text == "0" || text == "1") fileLevels[pin] = text == "1";
                    if (fileLevels.ContainsKey(pin)) return fileLevels[pin];
                }
                bool level;
                if (driven.TryGetValue(pin, out level)) return level;
                return pulls.TryGetValue(pin, out level) && level;
            }
        }

        /// <summary>Drives a pin (an output port, or a stand-in device's line); interrupt ports on it see the change.</summary>
        public static void Set(int pin, bool level)
        {
            lock (gate)
            {
                driven[pin] = level;
                Notify(pin);
            }
        }

        internal static void SetPull(int pin, bool pullUp)
        {
            lock (gate) pulls[pin] = pullUp;
        }

        internal static void Watch(InterruptPort port)
        {
            lock (gate)
            {
                watchers.Add(port);
                if (poller != null) return;
                // Notices a run's changes to hw/pin-n files.
                poller = new Thread(() => { while (true) { Thread.Sleep(100); lock (gate) foreach (InterruptPort p in watchers) p.Observe(Get(p.Number)); } });
                poller.IsBackground = true;
                poller.Start();
                Thread dispatcher = new Thread(() =>
                {
                    foreach (Action handler in handlers.GetConsumingEnumerable())
                    {
                        try { handler(); }
                        catch (Exception e) { Microsoft.SPOT.Debug.Print("Unhandled exception in an interrupt handler: " + e); }
                    }
                });
                dispatcher.IsBackground = true;
                dispatcher.Start();
            }
        }

        internal static void Unwatch(InterruptPort port)
        {
            lock (gate) watchers.Remove(port);
        }

        internal static void Dispatch(Action handler) { handlers.Add(handler); }

        private static void Notify(int pin)
        {
            foreach (InterruptPort p in watchers)
                if (p.Number == pin) p.Observe(Get(pin));
        }
    }
}
