/*
 * Finds staged forum thread replies that are already in FactForumThreadReply and whose users,
 * answer flags, dates or reply delay differ, and writes them to
 * StagingDifferences_ForumThreadReplies keyed by ContentKey. FactForumThreadRepliesTask's UPDATE
 * reads that table, and it derives the date and time-of-day keys and answer delays itself, which
 * is why they are not selected here. Both connection strings point at the target database.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Compare StagingForumThreadReplies and FactForumThreadReply to identify ForumThreadReplies objects that have changed and haven't been loaded to FactForumThreadReply
    /// 
    /// The changed ForumThreadReplies will be compared to the existing objects found in FactForumThreadReply, 
    /// only when there are changes the objects are inserted into the StagingDifferences_ForumThreadReplies table,
    /// which is used by other tasks to update FactForumThreadReply as Type 0, 1, 2 slowly changing dimensions.
    /// 
    /// Impacted by ForumThreadReplies Batch Controls.
    /// 
    /// </summary>
    public class StageDifferencesForumThreadRepliesTask : StageDifferencesTask
    {
        /// <summary>
        /// These constructors either create a SqlDataProvider or accept one from the caller.
        /// </summary>
        public StageDifferencesForumThreadRepliesTask() : base(new SqlDataProvider()) { }

        public StageDifferencesForumThreadRepliesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        /// <summary>
        /// Seven task names are listed as dependencies, and a new array is built on every read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn { get { return new[] { "DimContainerGroupsTask", "DimUsersTask", "DimApplicationForumsTask", "DimContentForumThreadsTask", "DimContentForumThreadRepliesTask", "StageForumThreadRepliesTask", "StageDeleteContentForumThreadRepliesTask" }; } }
        
        protected override string DestinationTable { get { return "StagingDifferences_ForumThreadReplies"; } }

        protected override string[] KeyColumns { get { return new string[] { "ContentKey" }; } }

        protected override string TargetConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }
        
        protected override string SourceConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }
        
        protected override Query PopulateQuery { get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); } }

        #region Private 

        /// <summary>
        /// The INNER JOIN to FactForumThreadReply excludes replies not yet in the fact table, which
        /// the fact task's staging-new query handles instead. Unmatched users become key 0 before
        /// comparison. Answer dates are compared with plain &lt;&gt;, so a NULL on either side
        /// never selects a row. SecondsToReply is recomputed the same way as in the fact task, with
        /// the 1900-01-01 sentinel counted as missing, giving 0.
        /// </summary>
        private const string PopulateQuerySql = @"
            --FactForumThreadReply StagingForumThreadReplies Differences
            SELECT  c.ContentKey, 
                    ISNULL(dUser.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    staging.IsNonOriginatorReply,
                    staging.IsSuggestedAnswer,
                    staging.SuggestedAnswerDateUtc,
                    ISNULL(sau.UserKey, 0) AS SuggestedAnswerUserKey,       
                    staging.IsVerifiedAnswer,
                    staging.VerifiedAnswerDateUtc,
                    ISNULL(vau.UserKey, 0) AS VerifiedAnswerUserKey,
                    ISNULL(DATEDIFF(ss,NULLIF(ParentCreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00')), 0) AS SecondsToReply
            FROM    dbo.StagingForumThreadReplies staging
            INNER JOIN dbo.DimContent c ON staging.ContentId = c.ContentId
            INNER JOIN dbo.FactForumThreadReply ftr ON c.ContentKey = ftr.ContentKey
            LEFT OUTER JOIN dbo.DimUser dUser ON staging.CreatedUserId = dUser.MembershipId
            LEFT OUTER JOIN dbo.DimUser sau ON staging.SuggestedAnswerUserId = sau.MembershipId
            LEFT OUTER JOIN dbo.DimUser vau ON staging.VerifiedAnswerUserId = vau.MembershipId
            WHERE ftr.IsNonOriginatorReply <> staging.IsNonOriginatorReply
                OR ftr.IsSuggestedAnswer <> staging.IsSuggestedAnswer
                OR ftr.CreatedUserKey <> ISNULL(dUser.UserKey, 0)
                OR ftr.CreatedDateUtc <> staging.CreatedDateUtc
                OR ftr.SuggestedAnswerDateUtc <> staging.SuggestedAnswerDateUtc
                OR ftr.SuggestedAnswerUserKey <> ISNULL(sau.UserKey, 0)
                OR ftr.IsVerifiedAnswer <> staging.IsVerifiedAnswer
                OR ftr.VerifiedAnswerDateUtc <> staging.VerifiedAnswerDateUtc
                OR ftr.VerifiedAnswerUserKey <> ISNULL(vau.UserKey, 0)
                OR ftr.SecondsToReply <> ISNULL(DATEDIFF(ss,NULLIF(ParentCreatedDateUtc,'1900-01-01 00:00:00'),NULLIF(staging.CreatedDateUtc,'1900-01-01 00:00:00')), 0)";
        #endregion
    }
}
