using Serialization;

namespace Security.ECIC.Elements
{
    using Security.Serialization;

    /// <summary>
    /// limits the period in which the certificate entry is valid.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ValidityPeriodConstraint)]
    public class ValidityPeriodConstraint : Constraint
    {
    }


    /// <summary>
    /// limits the service end points the certificate entry is valid for.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.ServiceEndPointConstraint)]
    public class ServiceEndPointConstraint : Constraint
    {
    }
}
