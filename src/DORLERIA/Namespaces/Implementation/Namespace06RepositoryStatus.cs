/*
 * Scores a repository for directed streams as 1 when a subclass marks it as preferred and 0
 * otherwise.
 */
using DORLERIA.Streams;

namespace DORLERIA.Namespaces.Implementation {

	public abstract class Namespace06RepositoryStatus : Namespace05ContentIO, IDirectedStreamOwner {

		protected abstract bool IsPreferredRepository(object repository);

		public double GetRepositoryScore(object repository) => IsPreferredRepository(repository) ? 1 : 0;
	}
}
