/*
 * Removes event registration activity rows from FactUserActivity when a matching canceled
 * registration has been staged. The populate query collects ActivityKey values whose primary
 * content, secondary content and activity user resolve, through DimContent and DimUser, to a row
 * in the canceled registration staging table. Those keys are for the base DeleteTask to hold in
 * the table named by DeleteTable. The delete query then removes FactUserActivity rows whose
 * ActivityKey appears there.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteEventRegistrationActivitiesTask : DeleteTask
    {
        #region Constants

        /// <summary>
        /// Limited to ActivityTypeKey 43, labelled Event Registration; because of the inner joins,
        /// a staged row whose content or user has no dimension row matches nothing and deletes
        /// nothing.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ActivityKey
            FROM dbo.FactUserActivity ua
            WHERE ua.ActivityTypeKey = 43 -- Event Registration
				AND EXISTS (SELECT 1
                            FROM dbo.StagingEventRegistrationCanceledActivities staging
							INNER JOIN dbo.DimContent dContentPrimary ON staging.PrimaryContentId = dContentPrimary.ContentId
							INNER JOIN dbo.DimContent dContentSecondary ON staging.SecondaryContentId = dContentSecondary.ContentId
							INNER JOIN dbo.DimUser dUser ON staging.ActivityUserId = dUser.MembershipId
							WHERE dContentPrimary.ContentKey = ua.PrimaryContentKey
								AND dContentSecondary.ContentKey = ua.SecondaryContentKey
								AND dUser.UserKey = ua.ActivityUserKey)";


        #endregion

        #region Constructors
        public StageDeleteEventRegistrationActivitiesTask() :
            base(new SqlDataProvider())
        {
        }

        public StageDeleteEventRegistrationActivitiesTask(
            SqlDataProvider dataProvider) :
            base(dataProvider)
        {
        }
        #endregion

        #region Private Properties

        /// <summary>
        /// Interpolates DeleteTable so the guard and the subquery name the same table; the IF
        /// EXISTS guard skips the DELETE when that table has no rows.
        /// </summary>
        private string DeleteQuerySql =>
            $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE ua
                FROM dbo.FactUserActivity ua
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} stageDelete
                              WHERE ua.ActivityKey = stageDelete.ActivityKey);
            END";

        #endregion

        #region Protected Properties

        public override IReadOnlyCollection<string> DependsOn =>
            new[]
            {
                nameof(StageReferenceCalendarEventsTask)
            };

        protected override string DeleteTable => "StagingDelete_CalendarEventRegistraionActivities";

        /// <summary>
        /// ActivityKey is the only column the delete query matches on.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[]
        {
            "ActivityKey"
        };

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        #endregion
    }
}
