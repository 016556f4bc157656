using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// ETL Task StageReferenceConversationMessagesTask
    /// </summary>
    public class StageReferenceConversationMessagesTask : StageTask
    {
        #region Private Methods/Variables used with in Query and bating control

        /// <summary>
        /// Reads every MessageId with no row-version filter, so the reference table always holds
        /// the full current set. The delete task compares against this set, so filtering here would
        /// mark unlisted messages for deletion.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  cm.MessageId AS ContentId
            FROM dbo.te_ConversationMessages cm";

        #endregion

        /// <summary>
        /// Construct with default <see cref="SqlDataProvider"/>
        /// </summary>
        public StageReferenceConversationMessagesTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Construct with custom <see cref="SqlDataProvider"/>
        /// </summary>
        public StageReferenceConversationMessagesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// User facing name of the table being populated
        /// </summary>
        protected override string DestinationTable => "StagingReference_ConversationMessages";

        /// <summary>
        /// Primary keys that make a row unique
        /// </summary>
        protected override string[] KeyColumns => new[] { "ContentId" };

        /// <summary>
        /// The connection string with the target database
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// The connection string with the source database to read from and populate a bulk insert from a sql data reader
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// The query used to populate the temp table
        /// </summary>
        protected override Query PopulateQuery => new Query($"{base.Name}-PopulateQuery", PopulateQuerySql);
    }
}
