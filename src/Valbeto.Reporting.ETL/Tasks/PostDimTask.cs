/*
 * Finishes the dimension tables once the dimension loads are done. Execute awaits four phases in a
 * fixed order. The first two are self-join updates that set each DimContainer and DimContent row's
 * parent surrogate key from its parent's natural id. The last two fetch and run the stored
 * 'Rebuild' and then 'Create' index scripts for category 'Dim' and the current batch's index plan.
 * Every step goes through one data provider to the target connection string.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class PostDimTask : ReportingTask
    {
        /// <summary>
        /// Read once when the type is initialized and shared by every instance and every query.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;

        private readonly Data.SqlDataProvider _dataProvider;

        public PostDimTask()
        {
            _dataProvider = new Data.SqlDataProvider();
        }

        public PostDimTask(Data.SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Computed by reflection on each access: the names of all types in this assembly whose
        /// direct base type is DimTask. A class that derives from DimTask through an intermediate
        /// class is not included.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn { get { return Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof(DimTask)).Select(t => t.Name).ToArray(); } }
		
        /// <summary>
        /// Built anew on each access because one SqlParameter cannot belong to two commands'
        /// parameter collections at once. IndexPlan is read from the batch singleton at that
        /// moment.
        /// </summary>
        private static List<SqlParameter> Parameters
        { get { return new List<SqlParameter> { new SqlParameter("@IndexPlan", SqlDbType.TinyInt) { Value = Data.Batch.Instance().IndexPlan }, new SqlParameter("@Category", SqlDbType.NVarChar, 40) { Value = "Dim" } }; } }

        public override async Task Execute(System.Threading.CancellationToken cancellationToken)
        {
            await ExecutePhase("UpdateContainerParent", UpdateContainerParent, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("UpdateContentParent", UpdateContentParent, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("RebuildScriptedDimIndexes", RebuildScriptedIndexes, cancellationToken).ConfigureAwait(false);
            await ExecutePhase("CreateScriptedDimIndexes", CreateScriptedIndexes, cancellationToken).ConfigureAwait(false);
        }

        private Task UpdateContainerParent()
        {
            // Finds each row's parent by matching ParentContainerId to ContainerId and copies the
            // parent's ContainerKey. The inequality leaves rows that already hold that key
            // untouched.
            const string sql = @"
                UPDATE c
                SET ParentContainerKey = parent.ContainerKey
                FROM dbo.DimContainer c
                INNER JOIN dbo.DimContainer parent ON c.ParentContainerId = parent.ContainerId
                WHERE c.ParentContainerKey <> parent.ContainerKey";
            var query = new Query(Name + "-UpdateContainerParent", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task UpdateContentParent()
        {
            const string sql = @"
                UPDATE c
                SET ParentContentKey = parent.ContentKey
                FROM dbo.DimContent c
                INNER JOIN dbo.DimContent parent ON c.ParentContentId = parent.ContentId
                WHERE c.ParentContentKey <> parent.ContentKey";
            var query = new Query(Name + "-UpdateContentParent", sql);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task RebuildScriptedIndexes()
        {
            // If several rows match, @sql keeps the last value assigned; if none match, it stays
            // NULL. Category and IndexPlan are passed on to sp_executesql so the stored script may
            // reference them.
            const string sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Rebuild'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";
            var query = new Query(Name + "-RebuildScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task CreateScriptedIndexes()
        {
            // Same lookup with ScriptType 'Create'. Execute runs it after the rebuild phase.
            const string sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Create'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";
            var query = new Query(Name + "-CreateScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
    }
}
