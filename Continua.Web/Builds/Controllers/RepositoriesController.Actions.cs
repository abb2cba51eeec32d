/*
 * Serves the repository changeset pages and their JSON endpoints: full views for a changeset list,
 * a single changeset or commit, plus POST actions that feed grids with paged changesets, tags,
 * per-configuration builds and file lists, and endpoints that trigger a repository poll or resolve
 * a changeset error. Every service call goes through With<T>, whose lambda assigns a local
 * variable declared beforehand, so the default set before the call (an empty enumeration or a new
 * DTO) is what the view receives when the call throws. View actions pass failures to
 * HandleException and still render. JSON actions instead return whatever HandleAjaxException
 * produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.ServiceModel;
using System.Xml.Serialization;
using Continua.Common;
using Continua.Common.Enums;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Web.Builds.Utils;
using Continua.Shared.DiagnosticsReport;
namespace Continua.Web.Builds.Controllers
{
	public class RepositoriesController : ContinuaController
	{
		/// <summary>
		/// Renders the changeset list page with the default paging; the optional id is forwarded
		/// unchanged as the third argument of GetChangesetsForUserPaged.
		/// </summary>
		[Authorize, Breadcrumb("{0}")]
		public ActionResult Changesets( Guid? id )
		{
			// Starts empty so a failed service call still leaves a usable model for the view and
			// for the comment-link step below.
			var changesets = PageableEnumeration<ChangesetDTO>.Empty;

			try
			{
				With<IRepositoryService>( x =>
				{
					changesets = x.GetChangesetsForUserPaged( User.Identity.GetUserId(), Paging.Default, id );
				});
			}
			catch( Exception ex )
			{
				this.HandleException( ex );
			}

			// Runs outside the try block, so after a failure it processes the empty item list
			// rather than null.
			RepositoryHelpers.ChangesetCommentLinks( changesets.Items );

			// The route values carry the same id, so the breadcrumb links back to this list with
			// the same argument.
			this.SetBreadcrumbData( new BreadcrumbData( "Changesets", new { id }, "My Changesets" ) );

			return View( changesets );
		}

		/// <summary>
		/// Returns the tags of one changeset as JSON, with the tag id shortened and the modified
		/// time shown relative to the user's time zone offset.
		/// </summary>
		[HttpPost]
		public ActionResult GetChangesetTags( Guid id )
		{
            var tags = new List<ChangesetTagDTO>();
			try
			{
                With<IRepositoryService>( x => tags = x.GetTagsForChangeset( id ).ToList() );
			}
			catch( Exception ex )
			{
				return this.Json( HandleAjaxException( ex, false, true ) );
			}
            var tagMappings = tags.Select( t => new {
                Name = t.Name,
                Id = t.Id.ToShortString(),
                Message = t.Message,
                Tagger = t.TaggerName,
                Modified = t.Modified.ToHumanizedSummary( TimeZoneOffsetInfo )
            } ).ToArray();
            
            return this.Json( tagMappings );
		}

		[HttpPost]
		public ActionResult GetChangesetBuilds( Guid id, Guid configurationId )
		{
            var builds = new List<BuildDTO>();
            try
            {
                // The whole list is fetched with Paging.None and then ordered here, newest created
                // first.
                With<IConfigurationService>( x => builds = x.GetConfigurationBuildsForChangeset( configurationId, id, Paging.None, true ).ToList() );
            }
            catch (Exception ex)
            {
                return this.Json( HandleAjaxException( ex, false, true ) );
            }
            // Initiator prefers the trigger name, falls back to the starter's full name, and
            // becomes an empty string when both are missing; State is the enum member name passed
            // through DeCamelCase.
            var buildMappings = builds.OrderByDescending( b => b.Created ).Select( b => new {
                Version = b.Version,
                Id = b.Id,
                Finished = b.Finished.ToHumanizedSummary( this.TimeZoneOffsetInfo ),
                Initiator = ( !String.IsNullOrEmpty( b.StartedByTrigger ) ? b.StartedByTrigger : b.StartedBy?.FullName ) ?? String.Empty,
                State = new HtmlString( Enum.GetName( typeof( BuildState ), b.State ).DeCamelCase() ).ToString()
            } ).ToArray();
            
            return this.Json( buildMappings );
		}

		/// <summary>
		/// Grid overload of Changesets: builds a Paging from the client's page, size, sort and
		/// filter, and returns one JSON object holding the total count and the current page of
		/// rows.
		/// </summary>
		[Authorize, HttpPost]
		public ActionResult Changesets( string slug, int page, int pageSize, string sort, string filter )
		{
			var changesets = PageableEnumeration<ChangesetDTO>.Empty;

			try
			{
				With<IRepositoryService>( x =>
				{
					changesets = x.GetChangesetsForUserPaged( User.Identity.GetUserId(),
					                                          new Paging( page, pageSize, sort, filter ) );
				});
			}
			catch( Exception ex )
			{
				return Json( HandleAjaxException( ex, false, true ) );
			}

			RepositoryHelpers.ChangesetCommentLinks( changesets.Items );

			// Each row is made ready for display: the revision is cut to 18 characters plus an
			// ellipsis, comment newlines become br tags before RemoveHtmlXss, and the tooltip is
			// the comment's first line cut to 80 characters without splitting HTML. canRetry is
			// true only when the error message contains "resolve", which lets the client offer
			// ResolveChangesetError. sortCreated is the client-time value used for sorting, and
			// created is the humanized label shown to the user.
			return Json( new
			{
				total = changesets.TotalCount, 
				commits = changesets.Select( x => 
                    
                 new {
                      id = x.Id,
                      revision = x.RepositoryChangeId.Truncate(18,"…"),
                      repoName = x.RepositoryName,
					  repoId = x.RepositoryId,
                      branch = x.Branch,
                      branchDisplayName = x.BranchDisplayName,
					  comment = x.Comment == null ? String.Empty : x.Comment.Replace("\n", "<br />").RemoveHtmlXss(),
                      tooltip = x.Comment == null ? String.Empty : x.Comment.GetFirstLine().RemoveHtmlXss().TruncateSkippingHtml( 80 ),
                      errormessage = x.ErrorMessage.RemoveHtmlXss(),
                      haserror = !String.IsNullOrEmpty(x.ErrorMessage),
                      canRetry = !String.IsNullOrEmpty(x.ErrorMessage) && x.ErrorMessage.Contains("resolve"),
                      errorclass = String.IsNullOrEmpty(x.ErrorMessage) ? String.Empty : "error",
                      files = x.FileCount + " file".Pluralise( x.FileCount, "s" ),
                      canListFiles = x.SupportsListingAllChangesetFiles,
                      sortCreated = Continua.Web.Helpers.ToClientTime(x.Created, this.TimeZoneOffsetInfo).ToString(),
                      created = x.Created.ToHumanizedSummary( TimeZoneOffsetInfo ),
                      isTag = x.IsTagChange,
                      tag =  x.ChangedTagName,
					  tagChangeType = Enum.GetName(typeof(ChangesetTagChangeType), x.TagChangeType),
                      hasSourceFiles = x.HasFileCommits,
                      tagCount =  x.TagCount,
                      firstTagName =  x.FirstTagName
                  } ).ToArray() 
            } );
		}

		/// <summary>
		/// Shows one changeset by its Guid together with every build that used it.
		/// </summary>
		[Authorize, Breadcrumb("{0}", "changesets")]
		public ActionResult Changeset ( string slug, Guid id )
		{
			var changeset = new ChangesetDTO();

			IEnumerable<BuildDTO> builds = new BuildDTO[0];

			try
			{
                With<IRepositoryService>( x => changeset = x.GetChangesetById( id ) );

                RepositoryHelpers.ChangesetCommentLinks( changeset );

                // Shares a try block with the changeset lookup, so builds are loaded only if that
                // lookup succeeded; otherwise the view gets a blank changeset and no builds.
                With<IConfigurationService>( x => builds = x.GetAllBuildsForChangeset( id, Paging.Default ) );
			}
			catch( Exception ex )
			{
				this.HandleException( ex );
			}

			// Built after the try block, so on failure the breadcrumbs use the blank DTO's
			// repository id and name.
			this.SetBreadcrumbData(
                new BreadcrumbData( "changesets", new { slug, id = changeset.RepositoryId }, changeset.RepositoryName ),
                new BreadcrumbData( "changeset", new { slug, id }, changeset.RepositoryChangeId )
            );

			ViewBag.Builds = builds;

			return View( changeset );
		}

		/// <summary>
		/// Shows a changeset looked up by its version-control revision string, using the same
		/// "changeset" view as the Guid-based action.
		/// </summary>
		[Authorize, Breadcrumb("{0}", "changesets")]
		public ActionResult Commit( string slug, string id )
		{
			var changeset = new ChangesetDTO();

			IEnumerable<BuildDTO> builds = new BuildDTO[0];

			try
			{
				// An empty revision is raised as an exception so it goes through the same
				// HandleException path as a failed lookup.
				if ( String.IsNullOrEmpty( id ) )
					throw new Exception( "No commit id specified" );

				With<IRepositoryService>( x => changeset = x.GetChangesetByVcsRevision( id ) );

                // The builds query needs the Guid of the changeset that was found, not the
                // revision string from the route.
                var changesetId = changeset.Id;

                RepositoryHelpers.ChangesetCommentLinks(changeset);

                With<IConfigurationService>( x => builds = x.GetAllBuildsForChangeset( changesetId, Paging.Default ) );
			}
			catch( Exception ex )
			{
				this.HandleException( ex );
			}

			this.SetBreadcrumbData(
                new BreadcrumbData( "changesets", new { slug, id = changeset.RepositoryId }, changeset.RepositoryName ),
                new BreadcrumbData( "commit", new { slug, id }, changeset.RepositoryChangeId )
            );

			ViewBag.Builds = builds;

			return View( "changeset", changeset );
		}

        /// <summary>
        /// Returns every file of the changeset as JSON pairs of action name and relative path, with
        /// no paging.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult ChangesetFiles( string slug, Guid id )
        {
            var changeset = new ChangesetDTO();

            IList<dynamic> files = null;

            try
            {
                With<IRepositoryService>( x =>
                {
                    changeset = x.GetChangesetById(id);
                    // The list is created inside the lambda, so if GetChangesetById throws, the
                    // catch returns before files is ever used.
                    files = new List<dynamic>();
                    foreach (var file in changeset.Files)
                    {
                        object fileResult = new
                        {
                            Action = file.Action.ToString(),
                            File = file.RelativePath
                        };
                        files.Add(fileResult);
                    }
                });
            }
            catch (Exception ex)
            {
                return Json( HandleAjaxException( ex, false, true ) );
            }
 
            return Json( files );
        }

        /// <summary>
        /// Paged version of the file list; the service applies the paging and the JSON carries the
        /// rows plus the overall total for the grid.
        /// </summary>
        [Authorize, HttpPost]
        public ActionResult ChangesetFilesPaged( string slug, Guid id, int page, int pageSize, string sort, string filter )
        {
            var filesPaged = PageableEnumeration<SourceFileDTO>.Empty;
            var recordCount = 0;
            var files = new List<dynamic>();
            var paging = new Paging(page, pageSize,sort,filter );

            try
            {
                With<IRepositoryService>( x =>
                {
                    filesPaged = x.GetFilesForChangeset( id, paging );
                } );

                // The total comes from TotalCount, not from this page's rows, so the grid can
                // count all its pages.
                recordCount = filesPaged.TotalCount;
                foreach (var file in filesPaged)
                {
                    var fileResult = new
                    {
                        Action = file.Action.ToString(),
                        File = file.RelativePathAndFile
                    };
                    files.Add(fileResult);
                }
            }
            catch ( Exception ex )
            {
                return Json( HandleAjaxException( ex, false, true ) );
            }

            return Json( new
            {
                files,
                total = recordCount
            } );
        }

		/// <summary>
		/// Anonymous POST endpoint answering to the name "Poll"; any failure returns only a generic
		/// message with success false.
		/// </summary>
		[HttpPost, ActionName("Poll"), AllowAnonymous]
		public ActionResult PollPost( Guid ciRepositoryId )
		{
			try
			{
				With<IRepositoryService>( x => { x.PollRepository( ciRepositoryId ); } );
			}
			catch( Exception )
			{
				return Json( new { success = false, error = "An error occurred while polling the repository." } );
			}

			return Json( new { success = true } );
		}

		/// <summary>
		/// Anonymous GET variant that renders a view whose message names the repository returned by
		/// PollRepository, or reports an error for the given id.
		/// </summary>
		[HttpGet, AllowAnonymous]
		public ActionResult Poll( Guid ciRepositoryId )
		{
			try
			{
				With<IRepositoryService>( x =>
				{
					string repoName = x.PollRepository( ciRepositoryId );

					ViewBag.Message = String.Format( "Repository '{0}' with id '{1}' was polled", repoName, ciRepositoryId );
				} );
			}
			catch (Exception)
			{
				ViewBag.Message = String.Format( "An error occurred while polling repository with id '{0}'.", ciRepositoryId );
			}

			return View();
		}

		/// <summary>
		/// Returns success true with whatever string the service returns in the error field; on an
		/// exception it returns success false with the exception's full text.
		/// </summary>
		[HttpPost]
		public ActionResult ResolveChangesetError( Guid id )
		{
			try
			{
				string errorMessage = String.Empty;
				With<IRepositoryService>( x =>
				  {
					  errorMessage = x.ResolveChangesetError( id );
				  } );

			  	return Json( new { success = true, error = errorMessage } );
			}
			catch( Exception ex )
			{
				return Json( new { success = false, error = ex.ToString() } );
			}
		}
	}
}
