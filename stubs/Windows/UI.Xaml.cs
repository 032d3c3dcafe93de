// Stand-in for the Windows Runtime (Windows.UI.Xaml), which this machine lacks: the timer ticks
// on a background thread, as there is no UI thread here.
using System;
using System.Threading;

namespace Windows.UI.Xaml;
public class DispatcherTimer
{
    private Timer mTimer;

    public TimeSpan Interval { get; set; }

    public event EventHandler<object> Tick;

    public void Start()
    {
        mTimer = new Timer(state => Tick?.Invoke(this, null), null, Interval, Interval);
    }

    public void Stop()
    {
        mTimer?.Dispose();
    }
}
