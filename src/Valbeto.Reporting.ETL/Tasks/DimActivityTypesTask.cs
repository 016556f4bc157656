/*
 * Defines the activity-type dimension load: the task declares the staging task as a prerequisite,
 * targets DimActivityType and supplies two SQL statements plus a stored procedure name to its
 * DimTask base. The update statement rewrites dimension rows whose ActivityTypeId exists in
 * staging and whose name, description or any activity flag differs, leaving equal rows untouched.
 * The populate statement selects only staging rows whose ActivityTypeId is not yet in the
 * dimension.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimActivityTypesTask : DimTask
    {
        /// <summary>
        /// Each SET column has a matching &lt;&gt; test in the OR list, so a new column must be
        /// added to both places or a change to that column alone will not trigger an update.
        /// </summary>
        private const string UpdateQuerySql = @"
            UPDATE dbo.DimActivityType
            SET ActivityType = staging.ActivityType,
                [Description] = staging.[Description],
                IsActiveActivity = staging.IsActiveActivity,
                IsOriginatorActivity = staging.IsOriginatorActivity,
                IsContributorActivity = staging.IsContributorActivity,
                IsEngagerActivity = staging.IsEngagerActivity,
                IsViewerActivity = staging.IsViewerActivity,
                IsOwnerActivity = staging.IsOwnerActivity,
                IsModeratorActivity = staging.IsModeratorActivity,
                IsAdminActivity = staging.IsAdminActivity,
                IsActiveGroupActivity = staging.IsActiveGroupActivity,
                IsActiveContentActivity = staging.IsActiveContentActivity,
                IsInteractionActivity = staging.IsInteractionActivity
            FROM dbo.StagingActivityTypes staging
            WHERE DimActivityType.ActivityTypeId = staging.ActivityTypeId
                AND (DimActivityType.ActivityType <> staging.ActivityType
                OR DimActivityType.[Description] <> staging.[Description]
                OR DimActivityType.IsActiveActivity <> staging.IsActiveActivity
                OR DimActivityType.IsOriginatorActivity <> staging.IsOriginatorActivity
                OR DimActivityType.IsContributorActivity <> staging.IsContributorActivity
                OR DimActivityType.IsEngagerActivity <> staging.IsEngagerActivity
                OR DimActivityType.IsViewerActivity <> staging.IsViewerActivity
                OR DimActivityType.IsOwnerActivity <> staging.IsOwnerActivity
                OR DimActivityType.IsModeratorActivity <> staging.IsModeratorActivity
                OR DimActivityType.IsAdminActivity <> staging.IsAdminActivity
                OR DimActivityType.IsActiveGroupActivity <> staging.IsActiveGroupActivity
                OR DimActivityType.IsActiveContentActivity <> staging.IsActiveContentActivity
                OR DimActivityType.IsInteractionActivity <> staging.IsInteractionActivity)";

        /// <summary>
        /// WITH (NOLOCK) reads the dimension without taking shared locks, so the existence check
        /// can see uncommitted rows from concurrent writes.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ActivityTypeId, 
                    ActivityType,
                    [Description],
                    IsActiveActivity,
                    IsOriginatorActivity,
                    IsContributorActivity,
                    IsEngagerActivity,
                    IsViewerActivity,
                    IsOwnerActivity,
                    IsModeratorActivity,
                    IsAdminActivity,
                    IsActiveGroupActivity,
                    IsActiveContentActivity,
                    IsInteractionActivity
            FROM    dbo.StagingActivityTypes staging
            WHERE NOT EXISTS 
                        (SELECT 1 
                         FROM dbo.DimActivityType WITH (NOLOCK)
                         WHERE staging.ActivityTypeId = ActivityTypeId)";

        /// <summary>
        /// The public parameterless constructor is what lets Program's reflection scan create this
        /// task; it builds its own SqlDataProvider.
        /// </summary>
        public DimActivityTypesTask() : this(new SqlDataProvider())
        {
        }

        public DimActivityTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Names the prerequisite via nameof, so renaming StageActivityTypesTask keeps this string
        /// in step.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(StageActivityTypesTask) };

        protected override string DestinationTable => "DimActivityType";
        /// <summary>
        /// Each read builds a new Query whose name is prefixed with the task's Name, so a task
        /// named DimActivityTypesTask would give DimActivityTypesTask-UpdateQuery.
        /// </summary>
        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
        protected override string Procedure => "dbo.DimActivityType_InsertFromStaging";
    }
}
