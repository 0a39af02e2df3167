/*
 * Scores service health as an availability between 0 and 1 that starts at 0.5. Each report moves
 * it halfway toward 1 on success or 0 on failure, and each read first decays it back toward 0.5.
 * Recent errors are kept, newest first, and cleared on success or when availability rises above
 * the threshold. Report says whether the above-threshold state flipped.
 */
namespace Common;

using System.Collections.Generic;
using System.Linq;

public class ServiceQualityMonitor
{
    protected object SyncRoot { get; }

    public double Availability { get => RecomputeAvailability(); }

    public IEnumerable<System.Exception> Errors { get => GetErrors(); }

    public double Threshold { get => 0.45d; }

    public bool IsAvailable { get => Threshold <= Availability; }

    public System.DateTime LastRecompute { get; private set; }

    public double RecoveryRate { get => 0.1d; }

    public ServiceQualityMonitor()
    {
        SyncRoot = new();
        _availability = 0.5d;
        _errors = new();
    }

    private double _availability;

    public bool Report(System.Exception? error)
    {
        bool before, after;
        lock (SyncRoot)
        {
            // Decay is applied before the sample, so the state before this report reflects elapsed
            // time.
            before = Threshold < RecomputeAvailability();
            bool success = (null == error);
            // Starting at 0.5: a failure gives 0.25, another gives 0.125, then a success gives
            // 0.5625.
            double sample = (success ? 1.0d : 0.0d) - _availability;
            _availability += sample * 0.5d;
            after = Threshold < _availability;

            if (success)
            {
                _errors.Clear();
            }
            else
            {
                AddError(error!);
            }            
        }
        return before != after;
    }

    List<System.Exception> _errors;

    private void AddError(System.Exception error)
    {
        // The list is trimmed to five before inserting, so it holds at most six errors.
        while (5 < _errors.Count)
        {
            _errors.RemoveAt(_errors.Count - 1);
        }
        _errors.Insert(0, error);
    }

    private IEnumerable<System.Exception> GetErrors()
    {
        lock (SyncRoot)
        {
            return _errors.ToList();
        }
    }

    private double RecomputeAvailability()
    {
        lock (SyncRoot)
        {
            var now = System.DateTime.UtcNow;
            // LastRecompute starts at the DateTime default, so the first read sees a huge interval
            // that resets availability to 0.5.
            var elapsed = (now - LastRecompute).TotalSeconds;
            double newval;
            if (RecoveryRate <= elapsed)
            {
                LastRecompute = now;
                // The distance from 0.5 shrinks by exp(-0.1 * seconds). At 0.25, ten seconds
                // later: -0.25 * e^-1 ≈ -0.092, giving about 0.408.
                newval = (_availability - 0.5d) * System.Math.Exp(-RecoveryRate * elapsed);

                _availability = 0.5d + newval;
                if (Threshold < _availability)
                {
                    _errors.Clear();
                }
            }
            
            return _availability;
        }
    }
}
