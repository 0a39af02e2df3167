/*
 * Keeps one process-wide registry that maps normalized contingent names to manifest entries and
 * hands out each entry's manifest task. LookupContingent normalizes and validates the name, and
 * GetEntry then finds or creates the entry under a lock. The entry searches the folders in
 * SearchPath before it tries any remote retrieval.
 */
namespace BRIVOTEC.Contingent {
    using System;
    using System.IO;

    using System.Threading.Tasks;
    using Common;
    using Common.Stateful;

    using System.Collections.Generic;
    using BRIVOTEC.Exceptions;

    public class ContingentManifestCache : StatefulObject {
        #region Public Constructors

        /// <summary>
        /// The constructor is private, so Instance is the only way in; the search path starts with
        /// the per-user default folder, and callers may add folders to the list.
        /// </summary>
        private ContingentManifestCache() {
            SearchPath = new List<string      >();
            SearchPath.Add(DefaultSearchPath);
            _entries = new Dictionary<string, ContingentManifestEntry>();
        }
        #endregion
        #region Implementation Data
        private readonly Dictionary<string, ContingentManifestEntry> _entries;
        #endregion
        #region Implementation Data (static)
        /// <summary>
        /// The Lazy creates the single instance on the first use of Instance.
        /// </summary>
        private static readonly Lazy<ContingentManifestCache> _instance = new Lazy<ContingentManifestCache>(() => new ContingentManifestCache());
		private static readonly Lazy<string> _defaultsearchpath = new Lazy<string>(GetDefaultSearchPath);
		#endregion
		#region External Properties
		/// <summary>
		/// Each entry walks this list in order when it looks for the name plus .xml, so the first
		/// folder that holds a loadable file wins.
		/// </summary>
		public List<string    > SearchPath { 
            get;
        }
        #endregion
        #region External Properties (static)
        public static string DefaultSearchPath {
            get {
                return _defaultsearchpath.Value;
            }
        }
        private static string GetDefaultSearchPath() {
            // 3924/ContingentMaM.htm#DLG-MnW_fk
            // 3924/ContingentMaM.htm#DLG-OlI_AF
            var result = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUASADEX",
                "ContingentCache"); // CUBE 1/10 Facility Specification (QUASADEX)
            // Example: LocalApplicationData/QUASADEX/ContingentCache on the running user's profile.
            Log.Debug("M4777-17: CUBE contingent cache default search path " + result.Quote() + ".");
            return result;
        }
        #endregion

        #region External Properties (singleton value)
        public static ContingentManifestCache Instance {
            get {
                return _instance.Value;
            }
        }
        #endregion
        #region Public Methods
        public async Task<IContingentManifest> LookupContingent(string argument) {
            // 3924/ContingentMaM.htm#DLG-Jum_qN
            argument = argument.ToLower().Trim();
            if (IsValidContingentName(argument) == false)
                throw new ArgumentException("E4776-07: invalid contingent name.");
            // The entry is created once per name and kept, so awaiting its Manifest yields the
            // settled result, and once an entry has failed it stays failed.
            var e = GetEntry(argument, createif: true);
            return await e.Manifest;
        }

        /// <summary>
        /// With createif false, a missing name returns null; the lock makes the check and the add
        /// one step, so two concurrent lookups of one name get the same entry.
        /// </summary>
        private ContingentManifestEntry GetEntry(string contingentname, bool createif) {
            ContingentManifestEntry ce;
            lock (_entries) {
                if (_entries.TryGetValue(contingentname, out ce) == false && createif) {
                    ce = new ContingentManifestEntry(this, contingentname);
                    _entries.Add(contingentname, ce);
                }
            }
            return ce;
        }

        public static bool IsValidContingentName(string argument) {
            // IETF RFC 1035, 2.3.1. Preferred name syntax.
            // Names start with a letter, end with a letter or digit, and have as interior characters only letters, digits, and hyphen.
            // There are also some restrictions on the length. Labels must be 63 characters or less.
            // IETF RFC 1123, 2.1 Host Names and Numbers
            return NameValidation.ValidateHostName(argument);
        }
        #endregion

    }
}
