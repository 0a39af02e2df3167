using DORLERIA.Manifest;
using DORLERIA.Publications;
using System;
using System.Linq;

namespace DORLERIA.Security.Trust
{
    /// <summary>
    /// A class holding the trust information for one item of a trust list, taken from a manifest entry and
    /// optionally the publication entry of its PID.
    /// </summary>
    internal class TrustPidInfo
    {
        private readonly Lazy<DateTime> _publicationtime;
        private readonly Lazy<TrustRelation> _trustrelation;

        /// <summary>
        /// Provides information about the publication identifier.
        /// </summary>
        public string PID => 
                     Manifest.PublicationIdentifier;

        /// <summary>
        /// The publication information class 
        /// </summary>
        public PublicationEntry Publication { get; }

        /// <summary>
        /// The publication time of the publication or of the manifest.
        /// </summary>
        public DateTime PublicationTime =>
                     _publicationtime.Value;

        /// <summary>
        /// A reference on the manifest which provides this information.
        /// </summary>
        public IPublicationManifest Manifest { get; }

        /// <summary>
        /// A reference on the manifest entry that provides this information.
        /// </summary>
        public IManifestEntry Entry { get; }

        /// <summary>
        /// Accssor for the trust relation of this entry. The relation is determined from the manifest.
        /// </summary>
        public TrustRelation Relation =>
                     _trustrelation.Value;

        private TrustPidInfo(IManifestEntry entry, PublicationEntry pentry)
        {
            Entry = entry;
            // Every info must belong to a manifest; PID and Relation both read from it.
            Manifest = entry.Manifest ?? throw new ArgumentNullException();
            Publication = pentry;
            _publicationtime = new Lazy<DateTime>(ValidatePublicationTime);
            _trustrelation = new Lazy<TrustRelation>(ValidateTrustRelation);
        }

        public override string ToString() =>
                    GetType().Name + "(" + PID + ", " + PublicationTime.ToString("O") + ")";

        /// <summary>
        /// Determine the publication time of the current trust information:
        ///   if a publication was found for this information, its publication time is used;
        ///   otherwise the change time of the manifest entry is used.
        /// </summary>
        private DateTime ValidatePublicationTime() =>
                    Publication != null ?
                        Publication.Header?.PublicationTime ?? new DateTime() : Entry.Self.ChangeTime.GetValueOrDefault();

        /// <summary>
        /// Determine the trust relation of this entry from the manifest template.
        /// </summary>
        private TrustRelation ValidateTrustRelation()
        {
            switch (Manifest.Template)
            {
            case ManifestKind.RepositoryManifest:
                return TrustRelation.Repository;
            
            case ManifestKind.UserManifest:
                return TrustRelation.User;

            default:
                // Every template other than repository and user manifests maps to Generic, so this
                // never returns None.
                return TrustRelation.Generic;
            }
        }

        /// <summary>
        /// Create a new TrustPidInfo instance from the given manifest entry. If available, the publication entry of the corresponding PID
        /// is attached.
        /// </summary>
        public static TrustPidInfo Create(IManifestEntry mentry)
        {
            if (mentry.Manifest is IPublicationManifest pm)
            {
                // a publication manifest entry must have a PID: 
                if (pm.PublicationIdentifier == null)
                {
                    throw new ArgumentException("E4518-15: publication identifier missing.");
                }

                // Without a publication-cache source the publication is null and the time comes
                // from the manifest entry.
                return new TrustPidInfo(mentry, (mentry.Source as PublicationCacheManifestSource)?.GetPublicationEntry(mentry.Path));
            }
            throw new ArgumentException("E4516-10: manifest required.");
        }
    }
}
