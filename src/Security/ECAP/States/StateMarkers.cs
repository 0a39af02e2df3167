namespace Security.ECAP.States
{
    /// <summary>
    /// Validation elements are checked in this state.
    /// </summary>
    interface AcceptValidation
    {
    }

    /// <summary>
    /// The shared secret may be calculated in this state.
    /// </summary>
    interface AcceptSecret
    {
    }

    /// <summary>
    /// A certificate received in this state is loaded and becomes the peer.
    /// </summary>
    interface AcceptCertificate
    {
    }

    /// <summary>
    /// A certificate received in this state is accepted without being loaded.
    /// </summary>
    interface AllowCertificate
    {
    }

    /// <summary>
    /// No element may follow the signature checked in this state.
    /// </summary>
    interface NoItemsAfter
    {
    }

    /// <summary>
    /// The authority may publish certificates in this state.
    /// </summary>
    interface AuthorityCanPublish
    {
    }

    /// <summary>
    /// The activation code may be set in this state.
    /// </summary>
    interface CanSetActivationCode
    {
    }

    /// <summary>
    /// The password may be set in this state.
    /// </summary>
    interface CanSetPassword
    {
    }
}
