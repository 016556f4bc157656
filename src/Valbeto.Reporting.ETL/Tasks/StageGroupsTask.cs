/*
 * Copies a row-version window of groups from the source database into StagingGroups in the
 * reporting database, shaping each group as a container row. The window runs from the batch's
 * GroupRowVersionControl to its MaxRowVersionControl. GetMaxControlValuesQuery reads back the
 * highest RowVersionId in StagingGroups under the name GroupMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageGroupsTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED lets the read run without waiting on source locks, so it can see
        /// uncommitted rows. Both window bounds are inclusive. A group whose parent is not found
        /// becomes its own parent through ISNULL. A group with ParentGroupID -1 takes the site name
        /// from the cs_SiteSettings XML and gets DefaultExcludedContainer 1; that scalar subquery
        /// errors if cs_SiteSettings holds more than one row. GroupType 0 to 4 map to the listed
        /// names, and any other value maps to Unknown. Missing creator or updater users fall back
        /// to a fixed GUID.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  g.NodeId AS ContainerId,
                    ISNULL(pg.NodeId, g.NodeId) AS ParentContainerId,
                    g.GroupID AS GroupId,
                    g.ParentGroupID AS GroupParentId,
                    CAST('23B05A61-C3E5-4451-90D9-BFA00453BCE4' AS UNIQUEIDENTIFIER) AS ContainerTypeId,
                    CASE WHEN g.ParentGroupID = -1 THEN (SELECT CAST(SettingsXML AS XML).value('(/SiteSettings/SiteName)[1]', 'NVARCHAR(256)') FROM dbo.cs_SiteSettings) ELSE g.[Name] END AS [Name],
                    CASE g.GroupType
                        WHEN 0 THEN N'Joinless'
                        WHEN 1 THEN N'Public Open'
                        WHEN 2 THEN N'Public Closed'
                        WHEN 3 THEN N'Private Unlisted'
                        WHEN 4 THEN N'Private Listed'
                    ELSE N'Unknown' END AS ContainerSubType,
                    CAST('True' AS BIT) AS IsApproved,
                    'Active' AS [Status],
                    g.DateCreatedUtc AS CreatedDateUtc,
                    CAST(ISNULL(cu.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    CAST(ISNULL(uu.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS LastUpdatedUserId,
                    CASE WHEN g.ParentGroupID = -1 THEN 1 ELSE 0 END AS DefaultExcludedContainer,
                    g.RowVersionId
            FROM    dbo.cs_Groups g
            LEFT OUTER JOIN dbo.cs_Groups pg ON g.ParentGroupID = pg.GroupID
            LEFT OUTER JOIN dbo.cs_Users cu ON g.CreatedUserId = cu.UserID
            LEFT OUTER JOIN dbo.cs_Users uu ON g.LastUpdatedUserId = uu.UserID
            WHERE   g.RowVersionId >= @StartRowVersionId
                AND g.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string. An empty
        /// StagingGroups gives a NULL value.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'GroupMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingGroups";        

        public StageGroupsTask() :base(new SqlDataProvider())
        {}

        public StageGroupsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {}

        protected override string DestinationTable
        {
            get { return "StagingGroups"; }
        }

        protected override string[] KeyColumns
        {
            get
            {
                return new[] { "GroupId" };
            }
        }

        protected override string TargetConnectionString
        {
            get
            {
                return  ReportingETLConfiguration.TargetConnectionString;
            }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }

        protected override Query GetMaxControlValuesQuery
        {
            get
            {
                return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);
            }
        }

        /// <summary>
        /// Binary(8) matches the 8-byte row version. Both bounds are read from the batch singleton
        /// each time the property is read.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().GroupRowVersionControl },
                    new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl },
                };
            }
        }
    }
}
