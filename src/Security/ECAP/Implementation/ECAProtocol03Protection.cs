/*
 * Collects requested protection selector ids, whether they come from SetParameter or from the
 * peer's ProtectionSelectorElement, and turns them into a protection method once. Only id 1 is
 * recognized: it adds a selector element to outgoing messages and yields Aes3056ProtectionMethod.
 * Duplicate ids collapse in the set.
 */
using Security.ECAP.Elements;
using Security.Interfaces;
using Security.Methods.Symmetric;

namespace Security.ECAP.Implementation
{
    abstract class ECAProtocol03Protection : ECAProtocol02Parameters
    {
        private readonly HashSet<long> _pmrequested;
        /// <summary>
        /// The selector is fixed on the first read of ProtectionSelector; ids added after that no
        /// longer change it.
        /// </summary>
        private readonly Lazy<object> _selector;

        /// <summary>
        ///   Returns the currently selected protection principal.
        /// </summary>
        /// <remarks>
        ///   This is used to expose selection to the encipher-engine.
        /// </remarks>
        public override object ProtectionSelector => _selector.Value;

        protected ECAProtocol03Protection(ProtocolState initialstate)
            : base(initialstate)
        {
            _pmrequested = new HashSet<long>();
            _selector = new Lazy<object>(ValidateProtectionSelector);
        }

        protected override void ProcessProtectionSelector(ProtectionSelectorElement selector)
        {
            AddRequestedSelector(selector.Identifier);
        }

        protected IEnumerable<ProtectionSelectorElement> GenerateProtectionSelector()
        {
            if (_pmrequested.Contains(1))
            {
                yield return new ProtectionSelectorElement { Identifier = 1 };
            }
        }

        protected override bool OnParameterSet(string key, object value)
        {
            if (key == nameof(ProtectionSelector))
            {
                // Convert.ToInt64 accepts values such as 1 or "1", while null becomes 0, which
                // matches no selector.
                AddRequestedSelector(Convert.ToInt64(value));
                return true;
            }
            return base.OnParameterSet(key, value);
        }

        protected void AddRequestedSelector(long value)
        {
            _pmrequested.Add(Convert.ToInt64(value));
        }

        private object ValidateProtectionSelector()
        {
            if (_pmrequested.Contains(1))
                return new Aes3056ProtectionMethod();
            // When id 1 was not requested, the result is null.
            return default;
        }
    }
}
