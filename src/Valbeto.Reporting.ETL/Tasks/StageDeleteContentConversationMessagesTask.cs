/*
 * Removes conversation-message content that no longer exists in the source from the reporting
 * tables, along with every fact row that points at it. DeleteTablePopulateQuery picks the
 * dimension keys to remove by comparing DimContent with StagingReference_ConversationMessages,
 * which StageReferenceConversationMessagesTask fills with every source MessageId; that is why that
 * task is the only listed dependency. The ContentKey column it returns matches
 * DeleteTableKeyColumn. DeleteQuery then reads those keys back from the
 * StagingDelete_ConversationMessages table named by DeleteTable. It removes matching rows from
 * each fact table and finally from DimContent.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// ETL Task for the StageDeleteContentConversationMessagesTask
    /// </summary>
    public class StageDeleteContentConversationMessagesTask : DeleteTask
    {
        #region Private Methods/Variables used with in Query and bating control

        /// <summary>
        /// Returns the key of each DimContent row that has the same content type id the staging
        /// task stamps on messages and whose ContentId has no match in the reference table. For
        /// example, if DimContent holds message ids A and B and the reference table holds only A,
        /// only B's ContentKey is returned. If the reference table is empty, every message row of
        /// that type is selected. The inner join to DimContentType means a row whose ContentTypeKey
        /// has no type row is never selected.
        /// </summary>
        private const string DeleteTablePopulateQuerySql =
            @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'BDA1B85B-D6A0-42DC-84E5-9DAF1EA18FA3'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_ConversationMessages
                                WHERE c.ContentId = ContentId)";

        /// <summary>
        /// Built as a property rather than a constant because it interpolates DeleteTable into each
        /// statement. The IF EXISTS guard skips the whole batch when no keys were staged. Each
        /// target table gets two statements. The first removes rows for child content, found
        /// through DimContent.ParentContentKey joined to the staged keys. The second removes rows
        /// for the staged keys themselves. DimContent is cleared last, children before parents,
        /// because every child statement locates children through DimContent. Removing those
        /// dimension rows earlier would leave the later child lookups with nothing to match, and
        /// their fact rows would stay behind. A row whose ParentContentKey equals its own
        /// ContentKey is matched by both statements, and the second one simply finds it already
        /// gone.
        /// </summary>
        private string DeleteQuerySql => 
            $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE cv.ContentKey = c.ContentKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.PrimaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.SecondaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE r.ContentKey = c.ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE v.ContentKey = c.ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ftr.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.ContentKey = ContentKey);;
            END";
        #endregion

        /// <summary>
        /// Construct with default <see cref="SqlDataProvider"/>
        /// </summary>
        public StageDeleteContentConversationMessagesTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Construct with custom <see cref="SqlDataProvider"/>
        /// </summary>
        public StageDeleteContentConversationMessagesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// Indicates list of dependencies, this task depends on.
        /// Task with given dependencies will be executed within the same AND task group. 
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(StageReferenceConversationMessagesTask) };
        /// <summary>
        /// User facing name of the table being populated
        /// </summary>
        protected override string DeleteTable => "StagingDelete_ConversationMessages";

        /// <summary>
        /// Primary keys that make a row unique
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };
        /// <summary>
        /// The query used to populate the temp table
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        /// <summary>
        /// The <see cref="Query"/> used to delete the old data from necessary tables
        /// </summary>
        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);
    }
}
