using DORLERIA.Repositories.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Repositories {
	public static class RepositoryFiltering{
	
		//  We expect to use this to do some client-side filtering for participant
		//  selection.  Eventually, enough things should move server-side that we
		//  can get rid of some of this...
	
		public delegate bool RepositoryFilterMethod(RepositoryMonitorStatus argument);

		/// <summary>build a filter method by delegate equivalents
		/// </summary>
		public static RepositoryFilterMethod BuildRepositoryFilter(string property, string condition, RepositoryFilterMethod? previous = null){

            // Without a previous filter the chain starts from one that accepts everything, so each
            // call adds one condition.
            RepositoryFilterMethod result		= previous
                ??  ((argument) => true);

            switch (property){

                case "ServicesAll":
				    result			= Compose(result, BuildRepositoryServiceFilter(condition));
                    break;

                case "Writable":
				    // A repository without a session counts as not writable.
				    result			= Compose(result, (a) => a.Session?.CanWrite() ?? false);
                    break;

                default:
					throw new ArgumentException("E4982-18: repository filter " + property.Quote() + " was not supported.");
            };

            return result;
		}

        /// <summary>
        /// Short-circuits: the right filter only runs when the left accepts, giving AND semantics.
        /// </summary>
        private static RepositoryFilterMethod Compose(RepositoryFilterMethod left, RepositoryFilterMethod right)
            => (a) => left(a) ? right(a) : false;

        private static bool RepositoryServiceSupported(RepositoryMonitorStatus a, HashSet<string> servicestolookfor){

            bool		result		= false;

            if (a.Session is RepositorySessionStatus sessionstatus){
                if (sessionstatus.RepositoryServices is IEnumerable<string> offered)
                    result			=   offered.Any(r => servicestolookfor.Contains(r));

                //  In addition, the HOME interface always supports a read request, so the driver is going to
                //  omit it the (QUERY REPOSITORY) response.  Consequently, I need to special-case that
                //  scenario here.
                if (!result && servicestolookfor.Contains("cube/home-5028"))
                    result		=   sessionstatus.CanWrite();
            }

            return result;
        }

        private static RepositoryFilterMethod BuildRepositoryServiceFilter(string condition){
            // Services may be separated by spaces, commas or semicolons; repeated separators leave
            // an empty entry, which matches no offered service.
            HashSet<string>  services		= condition.Split(' ', ',', ';').Select(s => s.Trim()).ToHashSet();
            return (a) => RepositoryServiceSupported(a, services);
        }
	}
}
