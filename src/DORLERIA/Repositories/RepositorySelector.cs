using System; 
using System.Linq;

using Common;
using DORLERIA.Repositories.Abstract;

namespace DORLERIA.Repositories
{
  internal class RepositorySelector
  {
    private readonly Lazy<string[]> _eplocations;  
    private readonly Lazy<string> _selectedlocation;

    /// <remarks>
    /// If the parent is on the local host then [EndpointLocations] will be empty (ALSO there will be
    /// no location resolution).
    /// </remarks>
    public string[] EndpointLocations => _eplocations.Value;

    private RemoteRepositoryEntry Parent { get; }

    public string SelectedLocation => _selectedlocation.Value;

    public RepositorySelector(RemoteRepositoryEntry parent) 
    { 
      Parent = parent;

      // A)
      _eplocations = new Lazy<string[]>(() => ValidateEndpointLocations());

      // B)
      _selectedlocation = new Lazy<string>(() => ValidateSelectedLocation());
    }

    private Boolean Verbose => RepositoryEntry.Verbose;

    // A)
    private string[] ValidateEndpointLocations()
    {
      string[] epl;

      // Resolution happens only for remote hosts; on the local host the endpoint list is empty and
      // no finder is created.
      if(!RepositoryManager.IsLocalHost(Parent.HostName))
      {
        // all remote repositories outside the local host are locations
        epl = Common.ObjectFactory.CreateInstance<IRepositoryFinder>()
          .WithLocations(Parent.GivenLocations).Resolve(Parent.Location);
      }
      else
      {
        epl = new string[0];
      }

      return epl;
    }

    // B)
    private string ValidateSelectedLocation()
    {
      // must exclude "cube:"
      var givenlocs = Parent.GivenLocations.Where(e => !e.StartsWith("cube:")).ToArray();
      var remotelocs = SelectLocation(EndpointLocations, givenlocs);

      if(Verbose)
      {
        Log.Create(LogSeverity.network)
         .WithHeader("M5165-05: DORLERIA repository " + Parent.Location.Quote()
           + " (" + EndpointLocations.Length + ", " + givenlocs.Length + "), selected " + remotelocs.Quote() + ":")
         .WithFormattedData(EndpointLocations)
         .Submit();
      }

      return remotelocs;
    }

    /// <summary>
    /// Picks the endpoint sharing the longest leading prefix with any given address; on ties the
    /// first pair found wins, because the comparison is strict.
    /// </summary>
    private string SelectLocation(string[] locations, string[] givenlocations)
    {
      string selectedloc;

      // With no given addresses the first endpoint is chosen, or null when there are none.
      if(!givenlocations.Any())
      {
        selectedloc = locations.FirstOrDefault();
      }
      // all remaining cases have [givenloc]
      else if(!locations.Any())
      {
        // backup (should have already picked this up, but in case of reason picks surrogate
        selectedloc = givenlocations.FirstOrDefault();
      }
      else
      {
        int matchlen;
        int maxmatch = 0;

        selectedloc = null;
        foreach(string location in locations)
        {
          foreach(string givenloc in givenlocations)
          {
            matchlen = MatchPrefixLength(location, givenloc);
            if(maxmatch < matchlen)
            {
              selectedloc = location;
              maxmatch = matchlen;
            }
          }
        }

        // in case first round (can have given locations without [locator example] case)
        if(selectedloc == null)
        { selectedloc = locations.FirstOrDefault(); }
      }

      return selectedloc;
    }

    /// <summary>
    /// Counts the equal leading characters: "abcx" against "abdy" gives 2, and a null on either
    /// side gives 0.
    /// </summary>
    private static int MatchPrefixLength(string value, string prefix)
    {
      int result;

      if(value == null || prefix == null) { result = 0; }
      else
      {
        int limit = Math.Min(value.Length, prefix.Length);
        int index = 0;

        while(index < limit && value[index] == prefix[index]) { index++; }

        result = index;
      }

      return result;
    }

  }
}
