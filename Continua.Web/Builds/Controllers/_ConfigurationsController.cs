/*
 * MVC controller serving POST endpoints that return JSON for configuration pages: query
 * suggestions, a paged and searchable branch list with a mapped flag, single-branch details, and
 * the branch mappings for one branch. BranchesWithMappings loads a repository's branches and the
 * configuration's mapped branch paths. It sorts them into flagged DTOs and caches the list in
 * MemoryCache.Default, then filters and pages on each request. Its sort order comes from a server
 * property that is cached separately. Both caches use double-checked locking on static lock
 * objects, so concurrent misses load the data only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Caching;

namespace Continua.Web.Builds.Controllers
{
  public class _ConfigurationsController : AdministrationController
  {
    [HttpPost]
    public ActionResult GetQuerySuggestions(string slug, Guid? id, QuerySuggestionFor suggestionsFor, string current)
    {
      // Starts as an empty array so the JSON result is an array even if the service call never
      // assigns a value; any exception also resets it to empty rather than returning an error.
      IEnumerable<Suggestion> suggestions = new Suggestion[0];
      try
      {
        With<IConfigurationService>(x => suggestions = x.GetQuerySuggestions(CurrentProjectId, id, suggestionsFor, current));
      }
      catch (Exception)
      {
        suggestions = new Suggestion[0];
      }
      return Json(suggestions.ToArray());
    }

    /// <summary>
    /// A fresh policy is built on each call because the absolute expiration is computed from the
    /// current time; a shared instance would fix expiry at one moment.
    /// </summary>
    static CacheItemPolicy ServerPropSortBranchesByLastCommitDateCIP()
    {
      return new CacheItemPolicy { AbsoluteExpiration = System.DateTimeOffset.UtcNow.AddSeconds(10) };
    }
    static readonly object _sortBranchesByLastCommitDateServerPropLock = new object();
    /// <summary>
    /// Returns false when the property is missing or its value does not parse as a bool. A parse
    /// failure still caches false, but a missing property caches nothing, so every later call
    /// queries the service again under the lock.
    /// </summary>
    bool GetSortBranchesByLastCommitDateProperty()
    {
      // read server properties
      var result = false;
      string key = "Server.QueueOptionsDialog.SortBranchesByDescendingLastCommitDate";
      // A cached boxed bool converts to bool? through "as", and a miss yields null, so HasValue
      // separates hit from miss.
      bool? cachedBool = MemoryCache.Default.Get(key) as bool?;
      if (!cachedBool.HasValue)
      {
        lock (_sortBranchesByLastCommitDateServerPropLock)// lock the write
        {
          // double check to prevent cache stampede
          cachedBool = MemoryCache.Default.Get(key) as bool?;
          if (!cachedBool.HasValue) // cache miss
          {
            PropertyDTO serverProperty = null;
            With<ICoreService>(x => serverProperty = x.GetServerPropertyByName("Server.QueueOptionsDialog",
                                                                              "SortBranchesByDescendingLastCommitDate"));
            if (serverProperty != null)
            {
              bool.TryParse(serverProperty.Value, out result);
              MemoryCache.Default.Set(key, result, ServerPropSortBranchesByLastCommitDateCIP());
            }
          }
          else // cache hit
          {
            result = cachedBool.Value;
          }
        }
      }
      else // cache hit
      {
        result = cachedBool.Value;
      }
      return result;
    }

    static readonly object _branchSearchResultsCacheLock = new object();
    /// <summary>
    /// Sliding expiration means each read within 5 seconds keeps the entry alive, so a user paging
    /// steadily keeps a stable order.
    /// </summary>
    readonly CacheItemPolicy _branchSearchResultsCIP = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(5) };
    [HttpPost]
    public ActionResult BranchesWithMappings(Guid configurationId, Guid repositoryId, string query, int page, int numberPerPage)
    {
      try
      {
        // cache the repo branches and mappings briefly, with a small sliding expiration,
        // so that the pager works correctly as you go through the pages. too long and the
        // branch order has a chance to change while age pages change, resulting in missed
        // or duplicated branches.
        var cacheKey = $"configBranchSearchResults-Config:{configurationId}-Repo:{repositoryId}";
        var allBranches = MemoryCache.Default.Get(cacheKey) as List<ConfigurationRepositoryBranchDTO>;
        if (allBranches == null) // cache miss
        {
          lock (_branchSearchResultsCacheLock)
          {
            // double check to prevent cache stampede
            allBranches = MemoryCache.Default.Get(cacheKey) as List<ConfigurationRepositoryBranchDTO>;
            if (allBranches == null) // cache miss
            {
              // Get list 
              var allBranchesUnsorted = new List<RepositoryBranchDTO>();
              With<IRepositoryService>(x => allBranchesUnsorted = x.GetBranchesForRepository(repositoryId).ToList());
              if (allBranchesUnsorted == null)
                allBranchesUnsorted = new List<RepositoryBranchDTO>();
              // Get list of mapped branches
              var mappedRepositoryBranches = new List<string>();
              // All branch paths are passed in, and the returned paths are then used only as a
              // membership test for each branch's HasMappings flag.
              With<IConfigurationService>(x => mappedRepositoryBranches = x.GetMappedRepositoryBranches(configurationId, repositoryId, allBranchesUnsorted.Select(b => b.Path).ToList()));
              if (mappedRepositoryBranches == null)
                mappedRepositoryBranches = new List<string>();

              bool sortByLastCommitDate = GetSortBranchesByLastCommitDateProperty();
              var defaultComparer = new NaturalComparer();
              // With date sorting, the newest commit comes first and equal dates fall back to
              // display name under NaturalComparer; otherwise only the display name orders the
              // list.
              allBranches = (sortByLastCommitDate
                              ? allBranchesUnsorted.OrderByDescending(x => x.LastCommitDate).ThenBy(x => x.DisplayName, defaultComparer)
                              : allBranchesUnsorted.OrderBy(x => x.DisplayName, defaultComparer)
                            )
                             // make a new complete branch dto that has a flag for if it is mapped already
                            .Select<RepositoryBranchDTO, ConfigurationRepositoryBranchDTO>(branch => 
                            new ConfigurationRepositoryBranchDTO(branch, hasMappings: mappedRepositoryBranches.Contains(branch.Path)))
                            .ToList();

              MemoryCache.Default.Set(cacheKey, allBranches, _branchSearchResultsCIP);
            }
          }
        }
        // apply search
        var branches = string.IsNullOrWhiteSpace(query) ? allBranches : allBranches.Where(x => x.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        // flatten
        var totalRecords = branches.Count;
        // The page number is 1-based: page 3 with 20 per page skips 40 and returns items 41 to 60;
        // a negative skip is treated by Skip as zero.
        int skip = (page - 1) * numberPerPage;
        var topPage = branches.Skip(skip).Take(numberPerPage)
                               .Select(x => new { Key = x.Path, Value = x.DisplayName, HasMappings = x.HasMappings });
        return Json(new { Data = topPage, TotalRecords = totalRecords });
      }
      catch (Exception ex)
      {
        return Json(HandleAjaxException(ex));
      }
    }
    [HttpPost]
    public ActionResult BranchDetails(Guid configurationId, Guid repositoryId, string branchPath)
    {
      try
      {
        // displayName starts as the raw path so the response still has a key if the service
        // assigns nothing.
        var displayName = branchPath; With<IRepositoryService>(x => displayName = x.GetRepositoryBranchDisplayName(repositoryId, branchPath));
        var mappedRepositoryBranches = new List<string>();
        var branchList = new List<string> { branchPath };
        With<IConfigurationService>(x => mappedRepositoryBranches = x.GetMappedRepositoryBranches(configurationId, repositoryId, branchList));
        if (mappedRepositoryBranches == null)
          mappedRepositoryBranches = new List<string>();

        // Key carries the display name and Value is true only when the configuration maps this
        // exact path.
        var response = new
        {
          Key = displayName,
          Value = mappedRepositoryBranches.Contains(branchPath)
        };
        return Json(response);
      }
      catch (Exception ex)
      {
        return Json(HandleAjaxException(ex));
      }
    }
    [HttpPost]
    public ActionResult GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid repositoryId, string branchPath)
    {
      var repoBranchMappings = new List<RepositoryBranchDTO>();
      try
      {
        With<IConfigurationService>(x => repoBranchMappings = x.GetRepositoryBranchMappingsForBranch(configurationId, repositoryId, branchPath));
        return Json(repoBranchMappings);
      }
      catch (Exception ex)
      {
        // HandleAjaxException is called with false here, unlike the other actions, which use its
        // one-argument form.
        return Json(HandleAjaxException(ex, false));
      }
    }
  }
}
