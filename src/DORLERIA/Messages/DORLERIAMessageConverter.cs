/*
 * Adds a lookup that reads the publication identifier of a manifest's reference with a given
 * relation.
 */
namespace DORLERIA.Messages {
	using System.Linq;
	using DORLERIA.Changes;
	using DORLERIA.Manifest;
	using DORLERIA.Namespaces.Implementation;
	using DORLERIA.Publications;
	using DORLERIA.Publications.Data;
	using DORLERIA.Repositories;
	using DORLERIA.Security;
	using DORLERIA.Security.Data;
	using Common;
	using global::Security.Context;

	public static class DORLERIAMessageConverter {
		/// <summary>
		/// Takes the first reference whose Relation equals the argument exactly. With no match
		/// FirstOrDefault yields null, and the ! only silences the nullability warning.
		/// </summary>
		public static string GetReference(this IPublicationManifest manifest, string relation) => manifest.References
																																																									.Where(r => r.Relation == relation)
																																																									.Select(r => r.PublicationIdentifier)
																																																									.FirstOrDefault()!;
	}
}
