/*
 * Removes forum content rows whose forum is no longer present in the source.
 * DeleteTablePopulateQuerySql collects their ContentKeys into StagingDelete_ContentForums through
 * DeleteTask. DeleteQuerySql deletes the fact rows and then the DimContent row for each staged
 * key. The task runs after StageReferenceForumsTask has filled the reference table.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentForumsTask : DeleteTask
    {
        /// <summary>
        /// Compares DimContent.ContentId with StagingReference_Forums.ApplicationId, so a forum
        /// content row is kept only while its id is listed there as an application id. Only content
        /// of the type named by the literal is considered, and an empty reference table selects all
        /// such content for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '48F9BAD6-9756-4845-AB98-382808C7BCED'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Forums
                                WHERE c.ContentId = ApplicationId)";

        /// <summary>
        /// Creates its own SqlDataProvider.
        /// </summary>
        public StageDeleteContentForumsTask()
            : base(new Data.SqlDataProvider())
        {
        }

        /// <summary>
        /// Uses the given provider instead of creating one.
        /// </summary>
        public StageDeleteContentForumsTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new string[] {
            "StageReferenceForumsTask" };

        /// <inheritdoc />
        protected override string DeleteTable => "StagingDelete_ContentForums";

        /// <inheritdoc />
        protected override string[] DeleteTableKeyColumn => new string[] { "ContentKey" };

        /// <inheritdoc />
        protected override Data.Query DeleteTablePopulateQuery => new Data.Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        /// <inheritdoc />
        protected override Data.Query DeleteQuery => new Data.Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Every statement matches ContentKey directly against the staged keys, so unlike the
        /// application task, no delete depends on FactContent rows still existing. User activity is
        /// cleared for both the primary and the secondary content key. DimContent is removed last,
        /// after all the fact rows that carry the key. With no staged keys, the IF EXISTS guard
        /// skips every statement.
        /// </summary>
        private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContentKey = ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.ContentKey = ContentKey);
            END";
    }
}
