/*
 * Serializes a configuration's history builds into an XML fragment held in memory. The fragment
 * has one buildHistory root that carries the configuration and project names, with a build element
 * for each history build. GetXmlStream owns the writer and calls WriteBuildXml per build, which in
 * turn calls the section writers for branches, changesets, comments, unit-test metrics, pin and
 * stages in a fixed order. Each section writer returns without writing when its list is null or
 * empty, so consumers must treat those elements as optional. Timestamps are shifted with the
 * model's time zone offset info and formatted by DateTime.ToString under the current culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Utils
{
    public class BuildHistoryXmlBuilder
    {
        /// <summary>
        /// Returns the buffer rewound to position 0 so the caller can read the XML straight away;
        /// the caller is left holding the stream.
        /// </summary>
        public static MemoryStream GetXmlStream( ConfigurationsSectionModel configModel )
        {
            var xmlBuffer = new MemoryStream();
            // Fragment conformance means no XML declaration is written before the buildHistory
            // element.
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, Indent = true };
            var writer = XmlWriter.Create( xmlBuffer, settings );
            xmlBuffer.Position = 0;
            writer.WriteStartElement( "buildHistory" );
            {
                // With a null model the result is just an empty buildHistory element with no
                // attributes.
                if ( configModel != null )
                {
                    var timezoneInfo = configModel.TimeZoneOffsetInfo;
                    writer.WriteAttributeString( "configurationName", configModel.Configuration?.Name ?? string.Empty );
                    writer.WriteAttributeString( "projectSlug", configModel.Configuration?.Project?.Slug ?? string.Empty );
                    writer.WriteAttributeString( "projectName", configModel.Configuration?.Project.Name ?? string.Empty );
                    // Builds are written in HistoryBuilds order, and the writer is flushed after
                    // each one so the buffer grows build by build.
                    foreach ( var build in configModel.HistoryBuilds )
                    {
                        WriteBuildXml( writer, timezoneInfo, build );
                        writer.Flush( );
                    }
                }
            }
            writer.WriteEndElement( );
            writer.Flush( );
            // XmlWriter.Create leaves CloseOutput false by default, so closing the writer flushes
            // it but keeps the MemoryStream open for rewinding and returning.
            writer.Close( );

            xmlBuffer.Flush();
            xmlBuffer.Position = 0;
            return xmlBuffer;
        }

        private static void WriteUnitTestMetricsXml( XmlWriter writer, IList<MetricTotalDTO> metrics, TimeZoneOffsetInfo timezoneInfo )
        {
            // No element is written when there are no metrics; if metrics exist but none is in the
            // UnitTests category, an empty unitTestMetrics element is still written.
            if (metrics == null || metrics.Count < 1)
                return;

            writer.WriteStartElement( "unitTestMetrics" );
            foreach (var metric in metrics.Where(m=>m.Category == "UnitTests"))
            {
                // Metric names become element names: Error maps to errors and every other name
                // goes through ToCamelCase, so the result has to be a valid XML name or the writer
                // throws.
                string metricKey = metric.Name == "Error"
                    ? "errors"
                    : metric.Name.ToCamelCase(true);

                writer.WriteElementString( metricKey, metric.Value.ToString() );
            }
            writer.WriteEndElement( );
        }

        private static void WriteBuildXml(XmlWriter writer, TimeZoneOffsetInfo timezoneInfo, BuildDTO build)
        {
            // Children follow a fixed order; created, finished and started are always present,
            // while startedBy, startedByTrigger and startedFromIPAddress appear only when set.
            writer.WriteStartElement( "build" );
            writer.WriteAttributeString( "id", build.Id.ToString() );
            writer.WriteElementString( "version", build.Version );
            writer.WriteElementString( "artifactCount", build.ArtifactCount.ToString() );
            {
                WriteBranchesXml( writer, build.Branches );
            }
            writer.WriteElementString( "buildNumber", build.BuildNumber.ToString() );
            writer.WriteElementString( "changesetCount", build.ChangesetCount.ToString() );
            {
                WriteChangesetsXml( writer, build.Changesets, timezoneInfo );
            }
            {
                WriteCommentsXml( writer, build.Comments, timezoneInfo );
            }
            {
                // A missing timestamp produces an empty element rather than no element, so readers
                // can rely on created, finished and started existing.
                var createdDateTime = build.Created.HasValue
                    ? build.Created.Value.ToClientTime( timezoneInfo ).ToString()
                    : string.Empty;
                writer.WriteElementString( "created", createdDateTime );
            }
            {
                var finishedDateTime = build.Finished.HasValue
                    ? build.Finished.Value.ToClientTime( timezoneInfo ).ToString()
                    : string.Empty;
                writer.WriteElementString( "finished", finishedDateTime );
            }
            {
                WriteUnitTestMetricsXml( writer, build.Metrics, timezoneInfo );
            }
            {
                WritePinXml( writer, build, timezoneInfo );
            }
            {
                WriteStagesXml( writer, build.Stages, timezoneInfo );
            }
            {
                var startedDateTime = build.Started.HasValue
                    ? build.Started.Value.ToClientTime( timezoneInfo ).ToString()
                    : string.Empty;
                writer.WriteElementString( "started", startedDateTime );
            }
            if ( build.StartedBy != null )
            {
                writer.WriteElementString( "startedBy", build.StartedBy.FullName );
            }
            if ( build.StartedByTrigger != null )
            {
                writer.WriteElementString( "startedByTrigger", build.StartedByTrigger );
            }
            if ( build.StartedFromIPAddress != null )
            {
                writer.WriteElementString( "startedFromIPAddress", build.StartedFromIPAddress );
            }
            writer.WriteElementString( "state", build.State.ToString() );
            // A null status message is written as an empty element, because WriteElementString
            // skips the text when the value is null.
            writer.WriteElementString( "statusMessage", build.StatusMessage );
            writer.WriteElementString( "summaryState", build.SummaryState.ToString() );
            writer.WriteElementString( "tagCount", build.TagCount.ToString() );
            // Tag names are sorted alphabetically and joined with double quotes by
            // ToCommaDelimitedList; with no tags, the element is left out entirely.
            if ( build.Tags.Any() )
            {
                writer.WriteElementString( "tags",
                                           build.Tags.OrderBy( t => t.Name ).Select( t => t.Name ).ToCommaDelimitedList(
                                               IEnumerableExtensions.Quotes.Double, true ) );
            }
            // TimeOnQueue is read as milliseconds, so 90000 becomes a TimeSpan of 1 minute 30
            // seconds before it is humanized.
            writer.WriteElementString( "timeOnQueue",
                                       TimeSpanExtensions.ToHumanizedSummary( TimeSpan.FromMilliseconds(build.TimeOnQueue) ) );
            writer.WriteEndElement();
        }

        private static void WriteStagesXml( XmlWriter writer, IList<StageDTO> stages, TimeZoneOffsetInfo timezoneInfo )
        {
            if (stages == null || stages.Count < 1)
                return;

            writer.WriteStartElement( "stages" );
            // Stages are written in ascending Order and special stages are skipped, so a list
            // holding only special stages still gives an empty stages element.
            foreach(var stage  in stages.OrderBy(s=>s.Order))
            {
                if(stage.IsSpecial)
                    continue;

                writer.WriteStartElement( "stage" );
                writer.WriteElementString( "name", stage.Name );
                writer.WriteElementString( "state", stage.State.ToString() );
                var startedDateTime = stage.Started.HasValue
                                          ? stage.Started.Value.ToClientTime( timezoneInfo ).ToString()
                                          : string.Empty;
                writer.WriteElementString( "started", startedDateTime );
                var finishedDateTime = stage.Finished.HasValue
                                           ? stage.Finished.Value.ToClientTime( timezoneInfo ).ToString()
                                           : string.Empty;
                writer.WriteElementString( "finished", finishedDateTime );
                writer.WriteElementString( "elapsed", TimeSpanExtensions.ToHumanizedSummary( stage.Elapsed ) );
                writer.WriteElementString( "agentName", stage.AgentName );
                writer.WriteElementString( "hasWarnings", stage.HasWarnings.ToString() );
                // The promotedBy element, carrying the promoter's user and full names, is written
                // only for stages that have been promoted.
                if(stage.PromotedBy != null)
                {
                    writer.WriteStartElement( "promotedBy" );
                    writer.WriteElementString( "userName", stage.PromotedBy.UserName );
                    writer.WriteElementString( "fullName", stage.PromotedBy.FullName );
                    writer.WriteEndElement( );
                }
                writer.WriteEndElement( );
            }

            writer.WriteEndElement();
        }

        private static void WritePinXml( XmlWriter writer, BuildDTO build, TimeZoneOffsetInfo timezoneInfo )
        {
            // Pinned holds the pin time, and without it no pin element is written.
            if ( !build.Pinned.HasValue )
                return;
            writer.WriteStartElement( "pin" );
            writer.WriteElementString( "createdOn", build.Pinned.Value.ToClientTime( timezoneInfo ).ToString() );
            // PinUser is used only when it is a NamedEntityDTO; otherwise createdBy reads unknown.
            writer.WriteElementString( "createdBy", ( build.PinUser as NamedEntityDTO )?.Name ?? "unknown" );
            writer.WriteElementString( "comment", build.PinComment );
            writer.WriteEndElement( );
        }

        private static void WriteCommentsXml( XmlWriter writer, IList<CommentDTO> comments, TimeZoneOffsetInfo timezoneInfo )
        {
            if ( comments == null || comments.Count < 1 )
                return;
            writer.WriteStartElement( "comments" );
            // Comments are written oldest first by post date.
            foreach( var comment in comments.OrderBy( c => c.PostDate ) )
            {
                writer.WriteStartElement( "comment" );
                writer.WriteElementString( "message", comment.Message );
                writer.WriteElementString( "postDate", comment.PostDate.ToClientTime( timezoneInfo ).ToString() );
                // When the user is not a NamedEntityDTO, the value is null and the user element is
                // written empty.
                writer.WriteElementString( "user", ( comment.User as NamedEntityDTO )?.Name );
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }


        private static void WriteChangesetsXml( XmlWriter writer, IList<ChangesetDTO> changesets, TimeZoneOffsetInfo timezoneInfo )
        {
            if (changesets == null)
                return;

            if (changesets.Count < 1)
                return;

            writer.WriteStartElement( "changesets" );
            // Changesets are sorted by OrderNumber, and ties are broken by creation time.
            foreach (var changeset in changesets.OrderBy(c=>c.OrderNumber).ThenBy(c=>c.Created))
            {
                writer.WriteStartElement( "changeset" );
                writer.WriteElementString( "branchPath", changeset.Branch );
                writer.WriteElementString( "branchDisplayName", changeset.BranchDisplayName );
                writer.WriteElementString( "built", changeset.Built.ToString() );
                writer.WriteElementString( "changedTagName", changeset.ChangedTagName );
                writer.WriteElementString( "comment", changeset.Comment );
                var createdDateTime = changeset.Created.ToClientTime( timezoneInfo ).ToString();
                writer.WriteElementString( "created", createdDateTime );
                // errorMessage is written only when it has visible text, and tagChangeType is
                // written only for tag changes.
                if (!string.IsNullOrWhiteSpace( changeset.ErrorMessage ))
                    writer.WriteElementString( "errorMessage", changeset.ErrorMessage );
                writer.WriteElementString( "fileCount", changeset.FileCount.ToString() );
                writer.WriteElementString( "hasFileCommits", changeset.HasFileCommits.ToString() );
                writer.WriteElementString( "issueCount", changeset.IssueCount.ToString() );
                writer.WriteElementString( "isTagChange", changeset.IsTagChange.ToString() );
                if (changeset.IsTagChange)
                    writer.WriteElementString( "tagChangeType", changeset.TagChangeType.ToString() );
                writer.WriteElementString( "orderNumber", changeset.OrderNumber.ToString() );
                writer.WriteElementString( "parents", changeset.Parents.ToString() );
                writer.WriteElementString( "revision", changeset.RepositoryChangeId.ToString() );
                writer.WriteElementString("repositoryName", changeset.RepositoryName.ToString());
                // Unlike the build-level tags, changeset tags keep their own order and are always
                // written, even as an empty element.
                writer.WriteElementString("tags",
                                          changeset.Tags.Select(t => t.Name).ToCommaDelimitedList(
                                              IEnumerableExtensions.Quotes.Double, true));
                writer.WriteElementString( "triggering", changeset.Triggering.ToString() );
                writer.WriteElementString( "authorName", changeset.RepositoryUserName.ToString() );
                // mappedUser is written only when UserId differs from default(Guid), and it
                // carries the linked account's first, last and user names.
                if(changeset.UserId != default(System.Guid))
                {
                    writer.WriteStartElement( "mappedUser" );
                    writer.WriteElementString( "firstName", changeset.FirstName );
                    writer.WriteElementString( "lastName", changeset.LastName );
                    writer.WriteElementString( "userName", changeset.UserName );
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }


        private static void WriteBranchesXml( XmlWriter writer, IList<Modules.Builds.Common.BranchesForBuild> branches )
        {
            if (branches == null || branches.Count < 1)
                return;
            writer.WriteStartElement( "branches" );
            {
                // Branches are sorted by repository name, then by branch name, and each records
                // when it triggered.
                foreach (var branch in branches.OrderBy(b=>b.RepositoryName).ThenBy(b=>b.Branch))
                {
                    writer.WriteStartElement( "branch" );
                    writer.WriteElementString("repositoryName", branch.RepositoryName);
                    writer.WriteElementString( "name", branch.Branch );
                    writer.WriteElementString( "triggeredOn", branch.Triggered.ToString() );
                    writer.WriteEndElement( );
                }
            }
            writer.WriteEndElement( );
        }
    }
}
