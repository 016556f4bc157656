/*
 * Stages content types into StagingContentTypes with a two-column key. Each row carries names and
 * enabled and classification flags. The content type pair is later compared against DimContentType
 * by StageDifferencesContentTypesTask, and new pairs are inserted by DimContentTypesTask.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingContentTypes table that is used to ETL
    /// content types into the DimContentType table.
    /// </summary>
    public class StageContentTypesTask : StageTask
    {
        #region Constructors

        public StageContentTypesTask() : this(new SqlDataProvider())
        {

        }

        public StageContentTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingContentTypes"; }
        }

        protected override string[] KeyColumns
        {
            // The key is a pair because the comment type appears once per parent content type in
            // the second half of the union. Every other row carries the same constant
            // ParentContentTypeId.
            get { return new[] { "ContentTypeId", "ParentContentTypeId" }; }
        }

        #endregion Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

		/// <summary>
		/// The source connection serves the whole query, including the comment and content lookups
		/// in the second branch.
		/// </summary>
		protected override string SourceConnectionString
		{
			get { return ReportingETLConfiguration.SourceConnectionString; }
		}
		#endregion Stage Task Implementation Overrides

		#region Property Queries

		/// <summary>
		/// The query is a UNION ALL of two kinds of row. The first branch gives one row per source
		/// content type, with a constant parent ID and an empty ParentName; the type labelled
		/// Comments is one of the IDs it excludes. The second branch gives one row per distinct
		/// content type that has comments, carrying the Comments type ID and that parent type's ID
		/// and name. For example, comments on items of types A and B yield the rows (Comments, A)
		/// and (Comments, B).
		/// </summary>
		protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// The flags are tested in CASE order, so the fixed-ID branches win before any EXISTS test.
        /// A type listed in te_Content_ContainerTypes gets IsContainer 1 and IsApplication 0, and
        /// IsContent 0 unless an ID override applies. A type found only in
        /// te_Content_ApplicationTypes gets IsApplication 1 and IsContent 0. The ID labelled
        /// Stories is forced to IsApplication 0 and IsContent 1. The ID labelled Leaderboards is
        /// forced to IsContent 1, while its IsApplication is still computed. One unlabelled ID is
        /// forced to IsContent 0. In the comment rows, IsEnabled is 0 if either the comment type or
        /// the parent type is disabled.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ContentTypeId,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS ParentContentTypeId,
                    ISNULL(InternalName, 'Unknown') AS [Name],
                    '' AS ParentName,
                    CASE InternalName 
                    WHEN 'Wiki' THEN 'Wikis'
                    WHEN 'Forum' THEN 'Forums'
                    WHEN 'Ideation' THEN 'Ideations'
                    WHEN 'Media Gallery' THEN 'Media Galleries'
                    WHEN 'Idea' THEN 'Ideas'
                    WHEN 'Blog Post' THEN 'Blog Posts'
                    WHEN 'Blog' THEN 'Blogs'
                    WHEN 'Calendar Event' THEN 'Calendar Events'
                    WHEN 'Calendar' THEN 'Calendars'
                    WHEN 'Wiki Page' THEN 'Wiki Pages'
                    WHEN 'Forum Reply' THEN 'Forum Replies'
                    WHEN 'Forum Thread' THEN 'Forum Threads'
                    WHEN 'Group' THEN 'Groups'
                    WHEN 'Leaderboard' THEN 'Leaderboards'
                    WHEN 'Status Message' THEN 'Status Messages'
                    WHEN 'Conversation Message' THEN 'Conversation Messages'
                    ELSE ISNULL(InternalName, 'Unknown')
                    END AS AggregateName,
                    IsEnabled,
                    CASE 
                    WHEN EXISTS (SELECT 1 
                                 FROM dbo.te_Content_ContainerTypes cct
                                 WHERE ct.ContentTypeId = cct.ContainerTypeId)
                    THEN 1 
                    ELSE 0 END AS IsContainer,
                    CASE 

                    -- Stories may have a record in ApplicationTypeId due to external messages, so hard coding them as content, not applications

                    WHEN ct.ContentTypeId = '56F1A3EC-14BB-45C6-949F-EE7776D68C78'  
                    THEN 0
                    WHEN EXISTS (SELECT 1 
                                 FROM dbo.te_Content_ApplicationTypes cat
                                 WHERE ct.ContentTypeId = cat.ApplicationTypeId)
                        AND NOT EXISTS (SELECT 1 
                                        FROM dbo.te_Content_ContainerTypes cct
                                        WHERE ct.ContentTypeId = cct.ContainerTypeId)
                    THEN 1 
                    ELSE 0 END AS IsApplication,
                    CASE 
                    WHEN ct.ContentTypeId = 'BDA1B85B-D6A0-42DC-84E5-9DAF1EA18FA3'
                    THEN 0

                    -- Stories may have a record in ApplicationTypeId due to external messages, so hard coding them as content, not applications

                    WHEN ct.ContentTypeId = '56F1A3EC-14BB-45C6-949F-EE7776D68C78'
                    THEN 1

                    -- Leaderboards are marked as both application and content.  Hardcoding as Content here.

                    WHEN ct.ContentTypeId = '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D'
                    THEN 1

                    WHEN NOT EXISTS (SELECT 1 
                                     FROM dbo.te_Content_ApplicationTypes cat
                                     WHERE ct.ContentTypeId = cat.ApplicationTypeId)
                        AND NOT EXISTS (SELECT 1 
                                     FROM dbo.te_Content_ContainerTypes cct
                                     WHERE ct.ContentTypeId = cct.ContainerTypeId)
                    THEN 1 
                    ELSE 0 END AS IsContent
            FROM    dbo.te_Content_ContentTypes ct
            WHERE   ct.ContentTypeId NOT IN 
                (
                    '00000000-0000-0000-0000-000000000000', -- Root
                    '858A2037-B76C-4898-9365-125879B49843', -- Conversations
                    '0A236E15-36EE-4C88-ACB0-71DC49191720', -- External Messages
                    'B0059DE4-DF5F-4E74-994A-D9DF10019867', -- Achievements
                    'DF237622-6CC3-4FC2-8555-EF4FB2656444', -- Custom Pages
                    'F1FEAAB6-85F7-463A-A529-FC2ABEBC9BCA', -- Group Users
                    '9262536B-49A3-4494-802F-04DFF10424ED'  -- Comments
                )
            UNION ALL
            SELECT  ct.ContentTypeId,
                    pct.ContentTypeId AS ParentContentTypeId,
                    ISNULL(ct.InternalName, 'Unknown') AS [Name],
                    ISNULL(pct.InternalName, 'Unknown') AS ParentName,
                    CASE ct.InternalName
                    WHEN 'Comment' THEN 'Comments'
                    ELSE ISNULL(ct.InternalName, 'Unknown')
                    END AS AggregateName,
                    CASE WHEN pct.IsEnabled = 0 OR ct.IsEnabled = 0 THEN 0
                    ELSE 1 END AS IsEnabled,
                    0 AS IsContainer,
                    0 AS IsApplication,
                    1 AS IsContent
            FROM    (
                        SELECT  DISTINCT
                                '9262536B-49A3-4494-802F-04DFF10424ED' AS ContentTypeId,
                                pct.ContentTypeId AS ParentContentTypeId
                        FROM    dbo.te_Comment_Comments comments
                        INNER JOIN dbo.te_Content_Contents contents ON comments.ContentId = contents.ContentId
                        INNER JOIN dbo.te_Content_ContentTypes pct ON contents.ContentTypeId = pct.ContentTypeId
                    ) commentTypes
            INNER JOIN dbo.te_Content_ContentTypes ct ON commentTypes.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_ContentTypes pct ON commentTypes.ParentContentTypeId = pct.ContentTypeId
                   ";

        #endregion SQL
    }
}
