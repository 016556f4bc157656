/*
 * Rebuilds a summary table offline by swapping between two physical tables that sit behind a pair
 * of SQL Server synonyms. Execute reads which table each synonym points at, then works only on the
 * table behind the old synonym. It empties that table, saves and drops its indexes and primary
 * key, reloads it from PopulateQuery, and restores the primary key. It then runs any update
 * queries, recreates and rebuilds the saved indexes, and finally swaps both synonyms. The steps
 * share state through private properties (CurrentTable, OldTable, the key scripts and Query), so
 * each step depends on the ones before it having run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using System.Data;
using Valbeto.ReportingETL.Data;

// ReSharper disable PossibleMultipleEnumeration

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Subclasses supply the synonym names, index plan, populate query and optional update queries;
    /// this base class owns the order of the swap steps.
    /// </summary>
    public abstract class FactSummaryTask : ReportingTask
    {
        private readonly ILogger _log = Log.Logger;
        /// <summary>
        /// Every step runs against the target database, for both reading and writing.
        /// </summary>
        private static readonly string ConnectionString = ReportingETLConfiguration.TargetConnectionString;
        private readonly SqlDataProvider _dataProvider;

        protected FactSummaryTask(SqlDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }
        /// <summary>
        /// Summary tables are only rebuilt after the task named PostFactTask has run.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "PostFactTask" };

        //Self Containing
        protected abstract Int16 IndexPlan { get; }
        /// <summary>
        /// Name of the synonym readers use; after the swap it points at the table just loaded.
        /// </summary>
        protected abstract string CurrentSynonym { get; }
        /// <summary>
        /// Name of the synonym for the idle table, which is the one this task truncates and
        /// reloads.
        /// </summary>
        protected abstract string OldSynonym { get; }
        protected abstract Query PopulateQuery { get; }

        //Self Containing
        protected abstract IList<Query> UpdateQueries { get; }

        //Not Self Containing
        private string CurrentTable { get; set; }
        /// <summary>
        /// Filled by IdentifyTables; every later step builds its SQL or parameters from it, so it
        /// must run first.
        /// </summary>
        private string OldTable { get; set; }
        /// <summary>
        /// Create and drop statements captured by GetPrimaryKeyScripts before the key is dropped,
        /// so the key can be rebuilt after the load.
        /// </summary>
        private string PrimaryKeyCreateScript { get; set; }
        private string PrimaryKeyDropScript { get; set; }
        /// <summary>
        /// Holds the update query for the current loop pass, because the phase delegate takes no
        /// arguments and reads it from here.
        /// </summary>
        private Query Query { get; set; }

        //Dependant on Private Variables.
        private List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@IndexPlan", SqlDbType.TinyInt){Value = IndexPlan},
            new SqlParameter("@Category", SqlDbType.NVarChar, 40) { Value = OldTable },
        };

        /// <summary>
        /// Phases run one after another, and each awaits the last. Indexes and the primary key are
        /// scripted out before they are dropped, and the data is loaded with them removed. The key
        /// comes back before the update queries run, and the secondary indexes after them. Readers
        /// stay on the current synonym until the final swap.
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            await ExecutePhase("IdentifyTables", () => IdentifyTables(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("TruncateTable", () => TruncateOldTable(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("ScriptOutIndexes", () => ScriptOutIndexes(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("DropScriptedIndexes", () => DropScriptedIndexes(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("GetPrimaryKeyScripts", () => GetPrimaryKeyScripts(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("DropPrimaryKey", () => DropPrimaryKey(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("PopulateOldTableData", () => PopulateOldTableData(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("CreatePrimaryKey", () => CreatePrimaryKey(), cancellationToken).ConfigureAwait(false);
            // UpdateQueries is read again on each access to the property, so a subclass that
            // builds a new list per call gets a fresh list here and in the loop.
            if (UpdateQueries != null)
	        {      
                foreach (var item in UpdateQueries)
                {   
                    Query = item;
                    await ExecutePhase(item.Name+" "+OldTable, () => UpdateOldTableQuery(), cancellationToken).ConfigureAwait(false);
                }
            }
            await ExecutePhase("CreateScriptedFactIndexes", () => CreateScriptedIndexes(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("RebuildScriptedFactIndexes", () => RebuildScriptedIndexes(), cancellationToken).ConfigureAwait(false);
            await ExecutePhase("ReassignSynonyms", () => ReassignSynonyms(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves both synonyms to bare table names through output parameters on a single batch.
        /// </summary>
        private async Task IdentifyTables()
        {
            var currentParam = new SqlParameter("@CurrentTable", SqlDbType.NVarChar, 256) { Direction = ParameterDirection.Output };
            var oldParam = new SqlParameter("@OldTable", SqlDbType.NVarChar, 256) { Direction = ParameterDirection.Output };

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@CurrentSynonym", SqlDbType.NVarChar, 256) { Value = CurrentSynonym },
                new SqlParameter("@OldSynonym", SqlDbType.NVarChar, 256) { Value = OldSynonym },
                currentParam,
                oldParam
            };

            // The nested REPLACE calls strip brackets and the schema prefix, e.g. "[dbo].[Fact_B]"
            // becomes "dbo.Fact_B" and then "Fact_B". If no synonym row matches, the output
            // variable is never assigned.
            var query = new Query($"{Name}-IdentifyTables", @"
                SELECT @CurrentTable = REPLACE(REPLACE(REPLACE(base_object_name, '[', ''), ']', ''), 'dbo.', '')
                FROM sys.synonyms
                WHERE [name] = @CurrentSynonym

                SELECT @OldTable = REPLACE(REPLACE(REPLACE(base_object_name, '[', ''), ']', ''), 'dbo.', '')
                FROM sys.synonyms
                WHERE [name] = @OldSynonym", parameters);
            await _dataProvider.ExecuteSql(query, ConnectionString).ConfigureAwait(false);

            // The values are read back from the Query's parameter list after execution, matching
            // on both name and output direction.
            this.CurrentTable = query.Parameters.FirstOrDefault(p => p.ParameterName == "@CurrentTable" && p.Direction == ParameterDirection.Output)?.Value.ToString();

            this.OldTable = query.Parameters.FirstOrDefault(p => p.ParameterName == "@OldTable" && p.Direction == ParameterDirection.Output)?.Value.ToString();
        }

        /// <summary>
        /// Builds text scripts from dbo.ReportingIndex rows whose type starts with PRIMARY KEY for
        /// the old table, using the table name as both category and table filter.
        /// </summary>
        private async Task GetPrimaryKeyScripts()
        {
            var createScriptParam = new SqlParameter("@PrimaryKeyCreateScript", SqlDbType.NVarChar, -1) { Direction = ParameterDirection.Output };
            var dropScriptParam = new SqlParameter("@PrimaryKeyDropScript", SqlDbType.NVarChar, -1) { Direction = ParameterDirection.Output };

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@Category", SqlDbType.NVarChar, 256) { Value = OldTable },
                new SqlParameter("@OldTable", SqlDbType.NVarChar, 256) { Value = OldTable },
                createScriptParam,
                dropScriptParam
            };

            // Each script is guarded by a sys.key_constraints check, so the create runs only when
            // the key is absent and the drop only when it is present. If several rows match,
            // SELECT assignment keeps the value from the last row read.
            var query = new Query(Name + "-GetPrimaryKeyScripts", @"
                SELECT @PrimaryKeyCreateScript = N'IF NOT EXISTS (SELECT 1 FROM sys.key_constraints WHERE [name] = ''' + IndexName + ''' AND parent_object_id = OBJECT_ID(N''dbo.'+IndexTable+''', ''U''))' +N'
                    ALTER TABLE dbo.' + IndexTable + ' ADD CONSTRAINT ' + IndexName + ' ' + IndexType + ' ( ' + IndexColumns + ' ) '
                FROM dbo.ReportingIndex
                WHERE Category = @Category AND IndexTable = @OldTable AND IndexType LIKE 'PRIMARY KEY%'

                SELECT @PrimaryKeyDropScript = N'IF EXISTS (SELECT 1 FROM sys.key_constraints WHERE [name] = ''' + IndexName + ''' AND parent_object_id = OBJECT_ID(N''dbo.'+IndexTable+''', ''U''))' +N'
                    ALTER TABLE dbo.' + IndexTable + ' DROP CONSTRAINT ' + IndexName 
                FROM dbo.ReportingIndex
                WHERE Category = @Category AND IndexTable = @OldTable AND IndexType LIKE 'PRIMARY KEY%'", parameters);
            await _dataProvider.ExecuteSql(query, ConnectionString).ConfigureAwait(false);

            this.PrimaryKeyCreateScript = query.Parameters.FirstOrDefault(p => p.ParameterName == "@PrimaryKeyCreateScript" && p.Direction == ParameterDirection.Output)?.Value.ToString();

            this.PrimaryKeyDropScript = query.Parameters.FirstOrDefault(p => p.ParameterName == "@PrimaryKeyDropScript" && p.Direction == ParameterDirection.Output)?.Value.ToString();
        }

        /// <summary>
        /// Runs the drop text captured earlier as plain SQL; GetPrimaryKeyScripts must have run
        /// first.
        /// </summary>
        private Task DropPrimaryKey()
        {
            var query = new Query(Name + "-DropPrimaryKey", PrimaryKeyDropScript);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        private Task CreatePrimaryKey()
        {
            var query = new Query(Name + "-CreatePrimaryKey", PrimaryKeyCreateScript);
            return _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Calls the stored procedure with the category (old table name) and index plan. The three
        /// scripted-index steps below look up rows by the same pair.
        /// </summary>
        private Task ScriptOutIndexes()
        {
            return _dataProvider.ExecuteProcedure("IndexPlan_ScriptOutIndexes", ConnectionString, Parameters);
        }

        /// <summary>
        /// Fetches the stored Drop script for this category and plan and runs it through
        /// sp_executesql, passing the same two values back in as parameters.
        /// </summary>
        private Task DropScriptedIndexes()
        {
            var sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Drop'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query(Name + "-DropScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString); ;
        }

        /// <summary>
        /// Closing brackets are doubled so the name stays one quoted identifier, e.g. "Fact]X"
        /// becomes "[Fact]]X]".
        /// </summary>
        private Task TruncateOldTable()
        {
            var sql = "TRUNCATE TABLE [" + OldTable?.Replace("]", "]]") + "]";
            var query = new Query(Name + "-TruncateOldTable", sql);
            return  _dataProvider.ExecuteSql(query, ConnectionString);
        }

        /// <summary>
        /// Copies the rows of PopulateQuery into the old table, with source and target on the same
        /// database. Rows that fail are counted and logged as a warning, and execution carries on.
        /// </summary>
        private async Task PopulateOldTableData()
        {
            var dataLoad = new DataLoad(PopulateQuery, OldTable, ConnectionString, ConnectionString);
            
                await _dataProvider.ExecuteDataLoad(dataLoad).ConfigureAwait(false);

                _log.Information("Populated {Rows} rows", dataLoad.TotalRowsInserted);
                if (dataLoad.TotalRowsWithErrors > 0)
                {
                    _log.Warning("Failed to populate {Rows} rows", dataLoad.TotalRowsWithErrors);
                }
        }

        /// <summary>
        /// Runs the Query set by the loop in Execute and logs how many rows the data provider
        /// reports as affected.
        /// </summary>
        private async Task UpdateOldTableQuery()
        {
            var rowCount = 0;
            
                rowCount = await _dataProvider.ExecuteSql(Query, ConnectionString).ConfigureAwait(false);

                _log.Information("Query {Name} Updated {Rows} rows", Query.Name, rowCount);
		
        }
        
        /// <summary>
        /// Runs the stored Rebuild script after the Create script, so the indexes created again are
        /// rebuilt on the loaded data.
        /// </summary>
        private Task RebuildScriptedIndexes()
        {
            var sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Rebuild'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query(Name + "-RebuildScriptedIndexes", sql, Parameters);
            return  _dataProvider.ExecuteSql(query, ConnectionString); ;
        }

        /// <summary>
        /// Runs the stored Create script for this category and plan, restoring the indexes dropped
        /// before the load.
        /// </summary>
        private Task CreateScriptedIndexes()
        {
            var sql = @"
                DECLARE @sql NVARCHAR(MAX)
                SELECT @sql = Script
                FROM dbo.ReportingIndexPlanScript
                WHERE Category = @Category
                    AND IndexPlan = @IndexPlan
                    AND ScriptType = 'Create'

                EXEC sp_executesql @sql, N'@Category NVARCHAR(20), @IndexPlan TINYINT', @Category = @Category, @IndexPlan = @IndexPlan";

            var query = new Query(Name + "-CreateScriptedIndexes", sql, Parameters);
            return _dataProvider.ExecuteSql(query, ConnectionString); ;
        }

        /// <summary>
        /// Swaps the synonyms: the current synonym moves to the freshly loaded old table, and the
        /// old synonym moves to the table readers used until now.
        /// </summary>
        private Task ReassignSynonyms()
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@CurrentSynonym", SqlDbType.NVarChar, 256) { Value = CurrentSynonym },
                new SqlParameter("@OldSynonym", SqlDbType.NVarChar, 256) { Value = OldSynonym },
                new SqlParameter("@CurrentTable", SqlDbType.NVarChar, 256) { Value = CurrentTable },
                new SqlParameter("@OldTable", SqlDbType.NVarChar, 256) { Value = OldTable },
            };

            // The generated batch drops both synonyms and then creates them crossed over, inside
            // one transaction. Any statement that sets @@ERROR rolls back and returns, so on that
            // path the synonyms are not left half swapped. Each create is guarded by an existence
            // check.
            var query = new Query($"{Name}-ReassignSynonyms", @"DECLARE @sql NVARCHAR(MAX) 
SELECT @sql = N' 
BEGIN TRAN
	IF OBJECT_ID(''dbo.'+@CurrentSynonym+''', N''SN'') IS NOT NULL
	BEGIN 
		DROP SYNONYM dbo.' + @CurrentSynonym + CHAR(10) + N'
		IF @@ERROR <> 0
		BEGIN
			ROLLBACK TRAN
			RETURN
		END
	END' + N'
	IF OBJECT_ID(''dbo.'+@OldSynonym+''', N''SN'') IS NOT NULL
	BEGIN
		DROP SYNONYM dbo.' + @OldSynonym + CHAR(10) + N'
		IF @@ERROR <> 0
		BEGIN
			ROLLBACK TRAN
			RETURN
		END
	END' + N'
	IF OBJECT_ID(''dbo.'+@CurrentSynonym+''', N''SN'') IS NULL 
	BEGIN
		CREATE SYNONYM dbo.' + @CurrentSynonym + ' FOR dbo.' + @OldTable + CHAR(10) + N'
		IF @@ERROR <> 0
		BEGIN
			ROLLBACK TRAN
			RETURN
		END
	END' + N'
	IF OBJECT_ID(''dbo.'+@OldSynonym+''', N''SN'') IS NULL 
	BEGIN
		CREATE SYNONYM dbo.' + @OldSynonym + ' FOR dbo.' + @CurrentTable + CHAR(10) +  N' 
		IF @@ERROR <> 0
		BEGIN
			ROLLBACK TRAN
			RETURN
		END
	END
COMMIT TRAN'
EXEC sp_executesql @sql", parameters);

            return _dataProvider.ExecuteSql(query, ConnectionString);
        }
    }
}
