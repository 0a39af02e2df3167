/*
 * Turns named parameters into member assignments through reflection and throws when no layer
 * accepts the key.
 */
using Common;

namespace Security.ECAP.Implementation
{
    abstract class ECAProtocol02Parameters : ECAProtocol01State
    {
        protected ECAProtocol02Parameters(ProtocolState initialstate)
            : base(initialstate)
        {
        }

        public override void SetParameter(string key, object value)
        {
            if (!OnParameterSet(key, value))
                throw new ArgumentException($"E3231-15: ECAP instance [{GetType().Name}] does not support parameter {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
        }

        protected override bool OnParameterSet(string key, object value)
        {
            var ownerType = GetType();
            // Only members declared on the runtime type match. On an ECAProtocolServer, for
            // example, TicketPayload is found here, while members declared on base classes are
            // not.
            var property = this.GetType().GetDataMembers()
                .Where(m => m.Name == key)
                .Where(m => m.Info.DeclaringType == ownerType)
                .FirstOrDefault();
            if (property != null)
            {
                property.SetValue(this, value);
                return true;
            }
            return base.OnParameterSet(key, value);
        }
    }
}
