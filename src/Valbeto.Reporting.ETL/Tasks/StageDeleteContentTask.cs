/*
 * Finds DimContent rows whose content has left the source, then removes them along with dependent
 * fact rows. DeleteTablePopulateQuery collects those ContentKeys for StagingDelete_Content.
 * DeleteQuery uses that table to clear facts tied to the keys or to their direct children, then
 * FactContent, then the child and parent DimContent rows. StageContentTask is listed as a
 * dependency.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentTask : DeleteTask
    {
        /// <summary>
        /// Key 0 is never chosen. The NOT IN list matches the one in StageReferenceContentTask,
        /// whose reference table holds only content outside that list. Excluding the same types
        /// here means rows of those types are never picked just for being absent from
        /// StagingReference_Content, so the two lists must be changed together.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent dContent
            INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
            WHERE dContent.ContentKey <> 0
                AND dContentType.ContentTypeId NOT IN 
                (
                    '00000000-0000-0000-0000-000000000000', -- Root
                    '9262536B-49A3-4494-802F-04DFF10424ED', -- Comments
                    '393E7426-CE8B-4921-9949-0C0B60CB1F1E', -- Wikis
                    '858A2037-B76C-4898-9365-125879B49843', -- Conversations
                    '3D64F7EA-7F9A-4950-B4B5-29D104474601', -- Ideations
                    '48F9BAD6-9756-4845-AB98-382808C7BCED', -- Forums
                    'A0753CFB-923B-4975-AD2A-42E5282A6D5D', -- Media Galleries
                    'FB5D84B1-0A57-4544-8A7A-45DAFC1FAA43', -- Ideas
                    '08CA0DA0-E017-4A80-9832-476C74D4F174', -- Media
                    'F7D226AB-D59F-475C-9D22-4A79E3F0EC07', -- Blog Posts
                    'E9ED4118-60ED-4F2B-A026-5705B8793D05', -- Users
                    'CA0E7C80-8686-4D2F-A5A8-63B9E212E922', -- Blogs
                    '07EEF79E-7081-4FD2-B548-6CDDD02E66B1', -- Calendar Events
                    '0A236E15-36EE-4C88-ACB0-71DC49191720', -- External Messages
                    '6FC9D96C-E904-4CA9-8BEE-910640D4ECD3', -- Calendars
                    'BDA1B85B-D6A0-42DC-84E5-9DAF1EA18FA3', -- Conversation Messages
                    'F586769B-0822-468A-B7F3-A94D480ED9B0', -- Forum Replies
                    '6B577B8C-0470-4E20-9D29-B6772BF67243', -- Wiki Pages
                    '23B05A61-C3E5-4451-90D9-BFA00453BCE4', -- Groups
                    'B0059DE4-DF5F-4E74-994A-D9DF10019867', -- Achievements
                    '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D', -- Leaderboards
                    '56F1A3EC-14BB-45C6-949F-EE7776D68C78', -- Status Messages
                    'DF237622-6CC3-4FC2-8555-EF4FB2656444', -- Custom Pages
                    '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7', -- Forum Threads
                    'F1FEAAB6-85F7-463A-A529-FC2ABEBC9BCA', -- Group Users
                    '14AF87D6-FACF-409C-9CED-EED564875DAA', -- OAuth Applications
                    '146B2FE3-48EE-4A87-9085-F95EE9254BEE', -- Knowledge Management Collection
                    'AB51A545-F7A4-4570-8125-283B303F9082', -- Knowledge Management Document
                    '3EBF0D38-BB20-4BCA-BF65-88981D550E67', -- Article Collections
                    'D6391DAB-5520-42D8-95A6-6E62D1C6394E'  -- Articles
                )
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Content
                                WHERE dContent.ContentId = ContentId)";

        public StageDeleteContentTask() : this(new SqlDataProvider())
        {
        }

        public StageDeleteContentTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Lists StageContentTask as the task it depends on.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageContentTask" };

        protected override string DeleteTable => "StagingDelete_Content";

        /// <summary>
        /// ContentKey is the one column written to StagingDelete_Content.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Adds an OR EXISTS clause that widens a delete to rows whose keyColumn is a DimContent
        /// row with a ParentContentKey in the delete table. Only one level of children is reached.
        /// keyColumn is pasted into the SQL unchanged, so it must carry the alias of the enclosing
        /// DELETE, such as "r.ContentKey".
        /// </summary>
        private string ChildContentExists(string keyColumn) => @"OR EXISTS (SELECT 1
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE " + keyColumn + @" = c.ContentKey)";

        private string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
				FROM dbo.FactContentView cv
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE cv.ContentKey = ContentKey) " + ChildContentExists("cv.ContentKey") + @";

                DELETE ua
                FROM dbo.FactUserActivity ua
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE ua.PrimaryContentKey = ContentKey) " + ChildContentExists("ua.PrimaryContentKey") + @";

                DELETE ua
                FROM dbo.FactUserActivity ua
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE ua.SecondaryContentKey = ContentKey) " + ChildContentExists("ua.SecondaryContentKey") + @";

                DELETE r 
				FROM dbo.FactRating r
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE r.ContentKey = ContentKey) " + ChildContentExists("r.ContentKey") + @";

                DELETE v 
				FROM dbo.FactVote v
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE v.ContentKey = ContentKey) " + ChildContentExists("v.ContentKey") + @";

                DELETE h 
				FROM dbo.FactHelpfulness h
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE h.ContentKey = ContentKey) " + ChildContentExists("h.ContentKey") + @";

                DELETE ftr
				FROM dbo.FactForumThreadReply ftr
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
							  WHERE ftr.ContentKey = ContentKey) " + ChildContentExists("ftr.ContentKey") + @";;

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE c.ContentKey = ContentKey);

                SELECT @@ROWCOUNT;
            END";
    }
}
