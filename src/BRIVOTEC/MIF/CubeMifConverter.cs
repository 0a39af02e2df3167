using global::MIF;

namespace BRIVOTEC.MIF {
    /// <summary>
    /// Converts MI objects to and from CUBE specific objects.
    /// </summary>
    public static class CubeMifConverter {

        /// <summary>
        /// Returns the <c>CUBE/MI</c> service name for a given management domain ID (MID).
        /// If the MID is null, the default MID of the current <see cref="MIManager.Instance"/>
        /// will be used.
        /// </summary>
        /// <param name="mid">Management domain ID.</param>
        /// <returns><c>CUBE/MI</c> service. For example,
        /// <c>quasadex:mif:workstation</c>.</returns>
        public static string GetServiceName(string mid=null) {
            // A null MID falls back to the manager's current one, so the result depends on
            // MIManager state at call time.
            mid=mid??MIManager.Instance.ManagementDomainID;
			// For example, MID "workstation" gives "quasadex:mif:workstation".
			return "quasadex:mif:"+mid;
        }
    }    
}
