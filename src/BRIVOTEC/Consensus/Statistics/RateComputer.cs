using System;

namespace BRIVOTEC.Consensus.Statistics
{
    /// <summary>
    /// Computes rates for an object.
    /// </summary>
    public class RateComputer
    {
        public double TargetRate { get; set; }
        public double ScheduledRate => _rates;
        public double CurrentRate => _ratem;

        private readonly object _syncroot = new object();

        /// <summary>
        /// Exponential smoothing: the new sample gets 30% and the history 70%; from 2.0 with a
        /// sample of 4.0 the result is 0.3·4 + 0.7·2 = 2.6.
        /// </summary>
        public const double SmoothingFactor = 0.3; // for every rate measured, we give it 30%

        /// <summary>
        /// Creates a new instance of the <see cref="RateComputer"/> class.
        /// </summary>
        public RateComputer()
        {

        }

        /// <summary>
        /// Reports that a successful trigger has been done, but this
        /// rate has not necessarily been scheduled.
        /// </summary>
        public void Report()
        {
            // compute previous rate
            double diff;
            DateTime now;
            lock (_syncroot)
            {
                now = DateTime.UtcNow;
                // The first report only records the time; a rate needs two reports.
                if (default != _lastm)
                {
                    diff = (now - _lastm).TotalSeconds;
                    _ratem = ComputeRate(_ratem, 1.0 / diff);
                }
                else
                {
                    _ratem = 0;
                }
            }
            // Written outside the lock, so concurrent reports can race on the timestamp.
            _lastm = now;
        }

        private double ComputeRate(double previous, double newrate)
        {
            return SmoothingFactor * newrate + (1 - SmoothingFactor) * previous;
        }

        /// <summary>
        /// Returns true if the callback support scheduling, and the scheduling
        /// was successful. The callback does not have to report if scheduled.
        /// </summary>
        /// <returns></returns>
        public bool Schedule()
        {
            // schedule only if the rate is not bypassed by it.
            bool result = false;
            double diff;
            DateTime now;
            lock (_syncroot)
            {
                now = DateTime.UtcNow;
                double newrate;
                // The first call always schedules, since a rate of 0 is below any positive target.
                if (default == _lasts)
                {
                    newrate = 0;
                }
                else
                {
                    diff = (now - _lasts).TotalSeconds;
                    newrate = ComputeRate(_rates, 1.0 / diff);
                }

                // A slot is granted only if the smoothed rate stays under the target; denied calls
                // leave the last time unchanged, so waiting longer lowers the next estimate and
                // lets one through.
                if (newrate < TargetRate)
                {
                    _rates = newrate;
                    result = true;
                    _lasts = now;
                }
            }
            return result;
        }

        private DateTime _lastm, _lasts;
        private double _ratem, _rates;
    }
}
