using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Keeps one one-shot timer per id; when it fires, the timer is removed and disposed before the
/// callback gets the id. Its methods run one at a time, as timers fire on pool threads.
/// </summary>
public class TimerNotificationManager
{
    private readonly Dictionary<string, System.Timers.Timer> _timers;
    private readonly Action<string> _notificationAction;

    public TimerNotificationManager(Action<string> notificationAction)
    {
        _timers = new Dictionary<string, System.Timers.Timer>();
        _notificationAction = notificationAction;
    }

    // Add or update a timer for a given data ID
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddOrUpdateTimer(string id, double interval)
    {
        if (_timers.ContainsKey(id))
        {
            // Stop then Start restarts the countdown, so an update measures the new interval from
            // now rather than from the first start.
            _timers[id].Interval = interval;
            _timers[id].Stop();
            _timers[id].Start();
        }
        else
        {
            var timer = new System.Timers.Timer(interval);
            timer.Elapsed += (sender, e) => OnTimerElapsed(id, sender);
            // AutoReset false makes each timer fire once; OnTimerElapsed then drops it from the
            // dictionary.
            timer.AutoReset = false;
            timer.Start();
            _timers[id] = timer;
        }
    }

    // Remove a timer for a given data ID
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveTimer(string id)
    {
        if (_timers.ContainsKey(id))
        {
            _timers[id].Stop();
            _timers[id].Dispose();
            _timers.Remove(id);
        }
    }

    // Handle timer elapsed event
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void OnTimerElapsed(string id, object timer)
    {
        // The check skips ids already removed or given a new timer, so a timer removed by
        // RemoveTimer before its event runs never calls the action.
        if (_timers.TryGetValue(id, out var current) && current == timer)
        {
            _timers[id].Stop();
            _timers[id].Dispose();
            _timers.Remove(id);

            // Call the notification action
            _notificationAction.Invoke(id);
        }
    }
}
