/*
 * Points ResetFactTask at FactForumThreadReply, supplying the forum thread reply row-version
 * watermark from the shared Batch instance and an empty PopulateSql.
 */
namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactForumThreadRepliesTask : ResetFactTask
    {
        /// <summary>
        /// Creates its own SqlDataProvider.
        /// </summary>
        public ResetFactForumThreadRepliesTask()
            : base(new Data.SqlDataProvider())
        {
        }

        public ResetFactForumThreadRepliesTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        protected override string Table => "FactForumThreadReply";

        /// <inheritdoc />
        protected override byte[] RowVersionControl => Data.Batch.Instance().ForumThreadReplyRowVersionControl;

        /// <inheritdoc />
        protected override string PopulateSql => "";
    }
}
