/*
 * Turns a running success rate into a retry delay between MinimumDelay and MaximumDelay along a
 * logistic curve. Report blends in each attempt with weight 1/21 and recomputes Timeout.
 */
namespace Common;

using System;

/// Sigmoid controlled retry timer to throttle retries.
public class SigmoidTimer
{
    public double MinimumDelay { get; set; }

    public double MaximumDelay { get; set; }

    public double SuccessRate { get => _successrate; }
    private double _successrate;

    public double Timeout { get; private set; }

    public SigmoidTimer()
    {
        MinimumDelay = 1.0d;
        MaximumDelay = 60.0d;
        // Reset sets only the rate, so Timeout stays 0 until Report or the rate constructor
        // recomputes it.
        Reset();
    }

    public SigmoidTimer(double initialrate) : this()
    {
        _successrate = initialrate;
        UpdateTimeout();
    }

    /// Reset to constructor initial state.
    public void Reset()
    {
        _successrate = 0.9d;
    }

    private const double HistoryWeight = 20;
    private const double SigmoidLimit = 4;

    /// Report an attempt and its success or failure.
    public void Report(bool success)
    {
        // From 0.9, a failure gives 18/21 ≈ 0.857.
        _successrate = (_successrate * HistoryWeight + (success ? 1 : 0)) / (HistoryWeight + 1);

        UpdateTimeout();
    }

    private void UpdateTimeout()
    {
        // The sigmoid argument runs from -4 at rate 1 to +4 at rate 0. At 0.9 the argument is
        // -3.2, the sigmoid about 0.039, and with the defaults Timeout ≈ 1 + 59 * 0.039 ≈ 3.3.
        var increase = (MaximumDelay - MinimumDelay) * Sigmoid(-SigmoidLimit + 2 * SigmoidLimit * (1 - _successrate));
        Timeout = MinimumDelay + increase;
    }

    #region relation to statistics

    static private double Sigmoid(double argument) => 1 / (1 + Math.Exp(-argument));

    #endregion
}
