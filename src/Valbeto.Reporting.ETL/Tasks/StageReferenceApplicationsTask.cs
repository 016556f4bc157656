/*
 * Stages the id of every current source application of a tracked type into
 * StagingReference_Applications, with no row version window, so the table is a complete snapshot.
 * StageDeleteApplicationsTask treats any DimApplication row absent from this snapshot as deleted.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceApplicationsTask : StageTask
    {
        public StageReferenceApplicationsTask() : base(new SqlDataProvider()) { }

        public StageReferenceApplicationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_Applications";

        protected override string[] KeyColumns => new[] {"ApplicationId"};

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Uses the same type exclusions and container join as StageApplicationsTask but none of
        /// its row-version bounds. An application whose container row is missing is left out here
        /// and so becomes a deletion candidate. Keep the type list identical to
        /// StageDeleteApplicationsTask; otherwise applications of a type excluded only here are
        /// deleted from the dimension.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  applications.ApplicationId
            FROM dbo.te_Content_Applications applications
            INNER JOIN dbo.te_Content_Containers containers ON applications.ContainerId = containers.ContainerId
            WHERE   ApplicationTypeId NOT IN 
                    (
                        '00000000-0000-0000-0000-000000000000', -- Root
                        '393E7426-CE8B-4921-9949-0C0B60CB1F1E', -- Wikis
                        '3D64F7EA-7F9A-4950-B4B5-29D104474601', -- Ideations
                        '48F9BAD6-9756-4845-AB98-382808C7BCED', -- Forums
                        'A0753CFB-923B-4975-AD2A-42E5282A6D5D', -- Media Galleries
                        'E9ED4118-60ED-4F2B-A026-5705B8793D05', -- Users
                        'CA0E7C80-8686-4D2F-A5A8-63B9E212E922', -- Blogs
                        '6FC9D96C-E904-4CA9-8BEE-910640D4ECD3', -- Calendars
                        '23B05A61-C3E5-4451-90D9-BFA00453BCE4', -- Groups
                        '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D', -- Leaderboards
                        '14AF87D6-FACF-409C-9CED-EED564875DAA', -- OAuth Applications
                        '146B2FE3-48EE-4A87-9085-F95EE9254BEE', -- Knowledge Collections
                        '3EBF0D38-BB20-4BCA-BF65-88981D550E67'  -- Article Collections
                    )";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}
