/*
 * Wraps a Windows Forms timer behind ITimer and forwards its ticks through a weak event. When
 * Repeats is false the timer stops itself before forwarding, making it one-shot. The interval is
 * clamped to at least 1, and Dispose only stops the timer.
 */
using System.Windows.Forms;
using Quaratia.Event;
using Quaratia.MathLib;
using Quaratia.Platform.WindowlessControls;
using System;

namespace Quaratia.Platform.Win32.WinApi;

public class WxTimer : ITimer {
    private readonly Timer _InnerTimer;

    public string debugTrace;
    public string Source;

    private readonly AxWeakEvent _Tick = new AxWeakEvent();
    public event EventHandler Tick { add { _Tick.Add(value, true); } remove { _Tick.Remove(value); } }

    public WxTimer(string source) {
        Source = source;
        _InnerTimer = new Timer();
        _InnerTimer.Tick += _InnerTimer_Tick;
    }

    void _InnerTimer_Tick(object sender, EventArgs e) { 
        // Stopping before the handlers run lets a handler call Start again to schedule another
        // one-shot tick.
        if(!Repeats)
            Stop();
        
        _Tick.Invoke(this, EventArgs.Empty); 
    }

    int ITimer.Interval {
        get { return _InnerTimer.Interval; }
        // Values below 1 become 1, so 0 or a negative value gives a 1 ms interval, since the inner
        // timer rejects values below 1.
        set { _InnerTimer.Interval = value.Max(1); }
    }

    public void Dispose() { Stop(); }

    public void Start() { 
        _InnerTimer.Start();
    }

    public void Stop() {
        _InnerTimer.Stop();
    }

    public bool Repeats { get; set; }
}
