/*
 * Gathers repository advertisements from a list of URIs: the additional locations come first, then
 * the configured default locations unless a trace flag turns them off. All locations are queried
 * at the same time. Each URI is sent by its scheme to an HTTPS download, a file read relative to
 * the settings directory, or an embedded assembly resource. Every source's XML goes through
 * RepositoryAdReader, and only repository-advertisement manifests become results. A failing source
 * does not stop the collection: its exception is wrapped and stored on that source's collection,
 * and all such errors are merged into one AggregateException on the combined result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using DORLERIA;
using DORLERIA.Configuration;
using DORLERIA.Repositories.Data;
using Common;
using Common.Collections;
using Security.Context;
using DORLERIA.Publications.Data;

namespace DORLERIA.Repositories{

    //								*	*	*

    public class RepositoryAdCollector{
        /// <summary>
        /// Each entry must be an absolute URI string, because GetAdvertisements passes it to new
        /// Uri, and bad text throws there before any source is queried.
        /// </summary>
        public OrderedSet<string>			AdditionalLocations		{get;}
        public IEnumerable<string>			DefaultLocations		=> DORLERIAConfiguration.AdvertisementLocations;
        public Assembly?	            	ResourceAssembly		{get;set;}

        /// <summary>
        /// These flags are evaluated again on each access, not cached.
        /// </summary>
        private bool Verbose						=> ClassTrace.IsTraceEnabled(typeof(RepositoryAdCollector));
        private bool DisableDefaultLocations		=> Common.ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIADisableAdvertisementLocationsTraceFlag));

        /// <summary>
        /// Shared empty list used when a source's Results is null, so flattening needs no null
        /// check; it is only ever read.
        /// </summary>
        private static readonly List<RepositoryAdResult> NoResults	= new();

        public RepositoryAdCollector(){
            AdditionalLocations	= new();
        }

        public override string ToString() => this.GetType().Name;

        /// <summary>
        /// The header pads this collector's name (the type name, from ToString) to 30 characters
        /// before the message.
        /// </summary>
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data){
            if (condition)
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data).Submit();
        }

        protected void Trace(bool condition, string message, params object[] data){
            if (condition) Trace(true, LogSeverity.debug, message, data);
        }

        public async Task<RepositoryAdCollection> GetAdvertisements(){

            // Defaults are not checked against the additional locations, so a URI present in both
            // lists is queried twice. A malformed string throws out of the whole call, unlike a
            // failing source.
            List<Uri> locations = [];
            locations.AddRange(this.AdditionalLocations.Select(e => new Uri(e)));
            if (!DisableDefaultLocations)
                locations.AddRange(this.DefaultLocations.Select(e => new Uri(e)));
            Trace(Verbose, "M5031-01: repository advertisement collector locations:", locations.ToSeparatorList());

            // WhenAll keeps the order of locations in its result array. QueryAdvertisement catches
            // its own exceptions, so one failing source does not fault the others.
            var sresults		= await Task.WhenAll((locations).Select(QueryAdvertisement));
            var aggregate 		= AggregateResults(sresults);

            if (Verbose)
                Log.Create(LogSeverity.debug)
                    .WithHeader("M4807-01: repository advertisement collector result:")
                    .WithData(locations.ToSeparatorList())
                    .WithFormattedData(aggregate).Submit();

            return aggregate;
        }

        /// <summary>
        /// With three sources where the second failed, Results holds the first and third sources'
        /// entries in order, and Error is an AggregateException with one inner exception. With no
        /// locations at all, Results is empty and Error stays null.
        /// </summary>
        private RepositoryAdCollection AggregateResults(RepositoryAdCollection[] sresults){

            RepositoryAdCollection	result		= new();

            result.Results		= sresults
                .SelectMany((r) => r.Results ?? NoResults).ToList();

            var errors 			= sresults.Select(r => r.Error).OfType<Exception>();
            if (errors.Any())
                result.Error	= new AggregateException(errors);

            return result;
        }

        /// <summary>
        /// Uri.Scheme comes back lowercase, so matching is case-insensitive. Plain "http" is not
        /// listed and ends up in the thrown NotSupportedException, which the catch turns into a
        /// source error.
        /// </summary>
        private async Task<RepositoryAdCollection> QueryAdvertisement(Uri location){

            RepositoryAdCollection	result;

            try{
                result =
                    location.Scheme switch {
                        "https"			=> await GetWebAdvertisement(location),
                        "settings"		=> await ReadSettingsFile(location),
                        "resource"		=> ReadResource(location),

                        _				=> throw new NotSupportedException("E4805-11: URI scheme " + location.Scheme.Quote() + " was not supported.")
                    };

            }catch (Exception e){
                result				= new();
                
                e					= e.PruneToSignificant();
                result.Error		= new ApplicationException("W5031-02: repository advertisement source " + location.ToString().Quote() + " failed.", e);
                
                // Failures are logged as warnings whether or not verbose tracing is on.
                Trace(true, LogSeverity.warning, result.Error.Message, e);
            }

            // Source is set on both the success and the failure path, so every collection records
            // where it came from.
            result.Source		= location.ToString();
            return result;
        }

        private RepositoryAdCollection ReadResource(Uri location){

            string resname		= location.Segments.Last();
            
            using Stream stream	= (ResourceAssembly ?? this.GetType().Assembly).GetResourceStream(resname);
            RepositoryAdCollection result
                            	= RepositoryAdReader.Parse(stream);

            return result;
        }

        private async Task<RepositoryAdCollection> ReadSettingsFile(Uri location){

            string fname		= location.Segments.ToPath();
            // A path that is not rooted is joined onto the settings directory.
            fname				= Path.IsPathRooted(fname) ? fname : Path.Combine(DORLERIAConfiguration.SettingsDirectory, fname);

            using var fostream	= File.OpenRead(fname);
            using Stream buffer	= new MemoryStream();
            
            await fostream.CopyToAsync(buffer);
            // The file is copied fully into memory; rewinding to 0 is needed because the copy
            // leaves the position at the end, where parsing would find nothing.
            buffer.Position		= 0;
            
            return RepositoryAdReader.Parse(buffer);
        }

        /// <summary>
        /// Each call creates and disposes its own HttpClient together with the response stream.
        /// </summary>
        private async Task<RepositoryAdCollection> GetWebAdvertisement(Uri location){

            using HttpClient client
                            	= new HttpClient();
            using Stream stream	= await client.GetStreamAsync(location);

            return RepositoryAdReader.Parse(stream);
        }
    }

    /// <summary>
    /// Parses an advertisement document by scanning it for elements in the manifest namespace at
    /// any depth.
    /// </summary>
    internal class RepositoryAdReader{
        public static RepositoryAdCollection Parse(Stream input){

            using XmlReader reader
                            	= XmlReader.Create(input);

            List<IPublicationManifest> manifests
                            	= [];

            while (reader.Read()){
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "quasadex:schema:manifest"){
                    using XmlReader subtree
                            	= reader.ReadSubtree();

                    manifests.Add(ParseManifestElement(subtree));
                }
            }

            // ToList runs the conversion during Parse, so warnings about unused manifest kinds are
            // logged here.
            return new (){
                Results			= manifests.SelectMany(ConvertManifest).ToList()
            };
        }

        /// <summary>
        /// Yields one result for a repository-advertisement manifest and nothing for any other
        /// kind, after logging a warning.
        /// </summary>
        private static IEnumerable<RepositoryAdResult> ConvertManifest(IPublicationManifest manifest){

            RepositoryAdResult? result	= null;

            if (manifest.Template == Manifest.ManifestKind.RepositoryAdvertisement){
                result				= ConvertRepositoryAdvertisement(manifest);

            }else
                Log.CreateWarning().WithHeader("W4805-13: DORLERIA advertisement element [" + manifest.Template.ToString() + "] was not used.").Submit();
                
            if (result is not null)
                yield return result;
        }

        private static RepositoryAdResult ConvertRepositoryAdvertisement(IPublicationManifest manifest){

            RepositoryAdResult result	= new();

            result.DisplayName	= manifest.DisplayName;
            // Surrounding whitespace is trimmed; a missing description stays null.
            result.Description	= manifest.Description?.Trim();
            result.RepositoryURI
                				= manifest.GetPropertyText("Location");
            result.LogoURI		= manifest.GetPropertyText("LogoURI");
            result.HomePageURI	= manifest.GetPropertyText("HomePageURI");
            result.Services	    = manifest.Services.ToList();

            return result;
        }

        private static IPublicationManifest ParseManifestElement(XmlReader reader){

            IPublicationManifest? result
                				= Manifest.XmlManifestFactory.Read(reader);
            if (result is not null)
                return result;

            // This aborts the whole parse for the source, and QueryAdvertisement then records it
            // as that source's error.
            throw new InvalidDataException("manifest element could not be read.");
        }
    }
}
