/*
 * Holds one process-wide batch object that opens a reporting batch, loads its control values into
 * public fields, and later writes new control values back and closes the batch. Instance hands out
 * a single, lazily created Batch. CreateBatch gets a new batch id and a list of control name/value
 * pairs from BatchSqlDataProvider, then copies each named value into a field, parsing dates,
 * shorts, an int and "0x" hex row versions. CloseBatch depends on CreateBatch having completed on
 * the same instance, because the provider reads BatchId and the Max fields back through Instance.
 * CreateBatch, UpdateControlValues and CloseBatch each raise StartingEvent before their database
 * work and FinishedEvent after it, and the handlers log timing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// Starts and gets information about the current batch.
    /// </summary>
    public class Batch
    {  
        #region Public Properties

        //Control variables
        public int BatchId;
        /// <summary>
        /// Set by CreateBatch from the source server's UTC clock at batch start. CloseBatch stores
        /// it as the next run's LastUpdatedDateUtcControl. If the stored text does not parse, it is
        /// left at DateTime.MinValue.
        /// </summary>
        public DateTime MaxLastUpdatedDateUtcControl;
        /// <summary>
        /// Holds eight big-endian bytes from the source's MIN_ACTIVE_ROWVERSION at batch start, or
        /// an empty array if the value could not be parsed. CloseBatch writes it back as
        /// RowVersionControl, so it must not be null by then.
        /// </summary>
        public byte[] MaxRowVersionControl;
        /// <summary>
        /// The lower bound carried over from the previous close, read from the ReportingControl row
        /// of the same name.
        /// </summary>
        public DateTime LastUpdatedDateUtcControl;
        /// <summary>
        /// Comes from the previous close's MaxRowVersionControl. It is an empty array on the first
        /// run or when the stored text is not "0x" hex.
        /// </summary>
        public byte[] RowVersionControl;

        /// <summary>
        /// Parsed with int.TryParse, so a non-numeric value gives 0. CreateBatch refuses to start
        /// only when this row is missing or NULL, so an empty or non-numeric value still passes
        /// that check and lands here as 0.
        /// </summary>
        public int DateTimeOffSet;

        //Index Plans
        public short IndexPlan;
        /// <summary>
        /// CreateBatch fills the LastUpdated and RowVersion members of the content view and
        /// activity groups, plus the two index plan shorts. It does not assign the Max counterparts
        /// or the Search dates.
        /// </summary>
        public DateTime ContentViewLastUpdatedDateUtcControl;
        public DateTime ContentViewMaxLastUpdatedDateUtcControl;
        public byte[] ContentViewRowVersionControl;
        public byte[] ContentViewMaxRowVersionControl;
        public short IndexPlanContentView;
        public DateTime ActivityLastUpdatedDateUtcControl;
        public DateTime ActivityMaxLastUpdatedDateUtcControl;
        public byte[] ActivityRowVersionControl;
        public byte[] ActivityMaxRowVersionControl;
        public short IndexPlanUserActivity;
        public DateTime SearchLastUpdatedDateUtcControl;
        public DateTime SearchMaxLastUpdatedDateUtcControl;
        public byte[] SearchRowVersionControl;
        public byte[] SearchMaxRowVersionControl;

        //Higher Level Object Row Versions
        public byte[] UserRowVersionControl;
        /// <summary>
        /// For every object type below, CreateBatch fills the non-Max field from the
        /// ReportingControl row of the same name. The paired Max field is not assigned by
        /// CreateBatch.
        /// </summary>
        public byte[] UserMaxRowVersionControl;

        public byte[] GroupRowVersionControl;
        public byte[] GroupMaxRowVersionControl;

        public byte[] ContainerRowVersionControl;
        public byte[] ContainerMaxRowVersionControl;

        //Specific Object Row Versions

        //Containers
        public byte[] WikiRowVersionControl;
        public byte[] WikiMaxRowVersionControl;

        public byte[] BlogRowVersionControl;
        public byte[] BlogMaxRowVersionControl;

        public byte[] ForumRowVersionControl;
        public byte[] ForumMaxRowVersionControl;

        public byte[] MediaGalleryRowVersionControl;
        public byte[] MediaGalleryMaxRowVersionControl;

        public byte[] CalendarRowVersionControl;
        public byte[] CalendarMaxRowVersionControl;

        public byte[] IdeationRowVersionControl;
        public byte[] IdeationMaxRowVersionControl;

        public byte[] KnowledgeManagementCollectionRowVersionControl;
        public byte[] KnowledgeManagementCollectionMaxRowVersionControl;

        public byte[] ArticleCollectionRowVersionControl;
        public byte[] ArticleCollectionMaxRowVersionControl;

        public byte[] ApplicationRowVersionControl;
        public byte[] ApplicationMaxRowVersionControl;

        //Content
        public byte[] WikiPageRowVersionControl;
        public byte[] WikiPageMaxRowVersionControl;

        public byte[] BlogPostRowVersionControl;
        public byte[] BlogPostMaxRowVersionControl;

        public byte[] MediaGalleryFileRowVersionControl;
        public byte[] MediaGalleryFileMaxRowVersionControl;

        public byte[] ForumThreadRowVersionControl;
        public byte[] ForumThreadMaxRowVersionControl;

        public byte[] StatusMessageRowVersionControl;
        public byte[] StatusMessageMaxRowVersionControl;

        public byte[] ForumThreadReplyRowVersionControl;
        public byte[] ForumThreadReplyMaxRowVersionControl;

        public byte[] CalendarEventRowVersionControl;
        public byte[] CalendarEventMaxRowVersionControl;

        public byte[] IdeaRowVersionControl;
        public byte[] IdeaMaxRowVersionControl;

        public byte[] ConversationMessageRowVersionControl;
        public byte[] ConversationMessageMaxRowVersionControl;

        public byte[] KnowledgeManagementDocumentRowVersionControl;
        public byte[] KnowledgeManagementDocumentMaxRowVersionControl;

        public byte[] LeaderboardRowVersionControl;
        public byte[] LeaderboardMaxRowVersionControl;

        public byte[] ArticleRowVersionControl;
        public byte[] ArticleMaxRowVersionControl;

        public byte[] ContentRowVersionControl;
        public byte[] ContentMaxRowVersionControl;

        //Comments
        public byte[] CommentRowVersionControl;
        public byte[] CommentMaxRowVersionControl;

        public byte[] BlogPostCommentRowVersionControl;
        public byte[] BlogPostCommentMaxRowVersionControl;

        public byte[] ForumThreadCommentRowVersionControl;
        public byte[] ForumThreadCommentMaxRowVersionControl;

        public byte[] ForumThreadReplyCommentRowVersionControl;
        public byte[] ForumThreadReplyCommentMaxRowVersionControl;

        public byte[] MediaGalleryFileCommentRowVersionControl;
        public byte[] MediaGalleryFileCommentMaxRowVersionControl;

        public byte[] CalendarEventCommentRowVersionControl;
        public byte[] CalendarEventCommentMaxRowVersionControl;

        public byte[] IdeaCommentRowVersionControl;
        public byte[] IdeaCommentMaxRowVersionControl;

        public byte[] KnowledgeManagementDocumentCommentRowVersionControl;
        public byte[] KnowledgeManagementDocumentCommentMaxRowVersionControl;

        public byte[] LeaderboardCommentRowVersionControl;
        public byte[] LeaderboardCommentMaxRowVersionControl;

        public byte[] StatusMessageCommentRowVersionControl;
        public byte[] StatusMessageCommentMaxRowVersionControl;

        public byte[] WikiPageCommentRowVersionControl;
        public byte[] WikiPageCommentMaxRowVersionControl;

        public byte[] ArticleCommentRowVersionControl;
        public byte[] ArticleCommentMaxRowVersionControl;

        //Content States
        public byte[] RatingRowVersionControl;
        public byte[] RatingMaxRowVersionControl;

        public byte[] VoteRowVersionControl;
        public byte[] VoteMaxRowVersionControl;

        public byte[] HelpfulnessRowVersionControl;
        public byte[] HelpfulnessMaxRowVersionControl;

        public byte[] RoleRowVersionControl;
        public byte[] RoleMaxRowVersionControl;
        #endregion
        
        #region Public Fields

        /// <summary>
        /// Its Kind is Unspecified rather than Utc. DateTime comparisons ignore Kind, so comparing
        /// it against the UTC control dates does no conversion.
        /// </summary>
        public static readonly DateTime DefaultControlDate = new DateTime(1900, 1, 1);

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards only the creation of _batch in Instance. Nothing here locks around the field
        /// writes in CreateBatch.
        /// </summary>
        private static readonly object lockingObject = new Object();
        /// <summary>
        /// Each Batch builds its own provider, but the provider's control list is static, so all
        /// providers share it.
        /// </summary>
        private readonly BatchSqlDataProvider DataProvider;
        /// <summary>
        /// Marked volatile so that the unlocked null check in Instance sees a fully published
        /// reference.
        /// </summary>
        private static volatile Batch _batch;

        #endregion

        /// <summary>
        /// Both events are raised with a null sender. The constructor subscribes the logging
        /// handlers, and outside code can add more.
        /// </summary>
        public event StartingEventHandler StartingEvent;
        public event FinishedEventHandler FinishedEvent;
        /// <summary>
        /// Captures Serilog.Log.Logger when the singleton is built, so a logger assigned to
        /// Log.Logger afterwards is not used by this instance.
        /// </summary>
        private readonly ILogger Log = Serilog.Log.Logger;

        #region Constructor

        /// <summary>
        /// Constructor to build the batch object.
        /// </summary>
        private Batch()
        {
            // Hooking the log handlers here means every operation is logged even if no caller
            // subscribes.
            StartingEvent += BatchStarting;
            FinishedEvent += BatchFinished;

            DataProvider = new BatchSqlDataProvider();
        }

        /// <summary>
        /// Singleton to get the current batch reference.
        /// </summary>
        /// <returns></returns>
        public static Batch Instance()
        {  
            // Fast path: once the singleton exists, no lock is taken.
            if (_batch != null) return _batch;

            lock (lockingObject)
            {
                // Re-checked under the lock so that two threads racing past the first check still
                // build only one Batch.
                _batch = _batch ?? new Batch();
            }

            return _batch;
        }

        #endregion

        #region Event Methods
        /// <summary>
        /// Order matters here. The offset check runs before any batch row is inserted, so a missing
        /// offset leaves no opened batch. The start time comes from the local clock and becomes the
        /// batch StartDateUtc, while MaxLastUpdatedDateUtcControl comes from the source server's
        /// clock.
        /// </summary>
        public async Task CreateBatch()
        {
            var startTimeUtc = DateTime.UtcNow;
            
            //Fire Event
            var startingEventArgs = new StartingEventArgs();
            // Handlers run synchronously before any database work, so an exception thrown in one
            // aborts the operation before a batch is created.
            StartingEvent?.Invoke(null, startingEventArgs);     

            //Check the data first and hard fault out.  
            if (await DataProvider.HasDateTimeOffset().ConfigureAwait(false) == false)
            {
                // StartingEvent has already fired at this point, but FinishedEvent will not.
                throw new ConfigurationErrorsException("The reporting datetime offset value is missing.  This value should be set within the 'Reporting' plugin.");
            }
            
            BatchId = await DataProvider.Create(startTimeUtc).ConfigureAwait(false);
            // The returned list is the provider's shared static list: the source's two Max values
            // come first, followed by every ReportingControl row. First takes the earliest match,
            // so a same-named ReportingControl row never overrides a source value. First throws
            // InvalidOperationException when a name is absent, which aborts after the batch row
            // has already been inserted.
            var batchControls = await DataProvider.SetControlValues(BatchId).ConfigureAwait(false);

            // DateTime.TryParse uses the current culture and leaves DateTime.MinValue on failure.
            // The source sends style 121 text (year-month-day with milliseconds).
            DateTime.TryParse(batchControls.First(c => c.ControlName.Equals("MaxLastUpdatedDateUtcControl")).ControlValue, out MaxLastUpdatedDateUtcControl);
            // Parsing problems give an empty array here, not an exception.
            MaxRowVersionControl = GetRowVersionControl("MaxRowVersionControl", batchControls);
            // This text was written by the previous close with DateTime.ToString(), so it parses
            // back reliably only under the same culture.
            DateTime.TryParse(batchControls.First(c => c.ControlName.Equals("LastUpdatedDateUtcControl")).ControlValue, out LastUpdatedDateUtcControl);
            RowVersionControl = GetRowVersionControl("RowVersionControl", batchControls);

            // DateTimeOffSet is read through First, so a missing row throws here even though the
            // earlier check passed.
            int.TryParse(batchControls.First(c => c.ControlName.Equals("DateTimeOffSet")).ControlValue, out DateTimeOffSet);

            // A non-numeric value, or one outside -32768 to 32767, leaves IndexPlan at 0.
            short.TryParse(batchControls.First(c => c.ControlName.Equals("IndexPlan")).ControlValue, out IndexPlan);

            DateTime.TryParse(batchControls.First(c => c.ControlName.Equals("ContentViewLastUpdatedDateUtcControl")).ControlValue, out ContentViewLastUpdatedDateUtcControl);
            DateTime.TryParse(batchControls.First(c => c.ControlName.Equals("ActivityLastUpdatedDateUtcControl")).ControlValue, out ActivityLastUpdatedDateUtcControl);

            // Unlike the First lookups above, these lookups tolerate a missing row:
            // GetRowVersionControl catches the failure and returns an empty array.
            ContentViewRowVersionControl = GetRowVersionControl("ContentViewRowVersionControl", batchControls);
            ActivityRowVersionControl = GetRowVersionControl("ActivityRowVersionControl", batchControls);

            // Each assignment replaces the field with a new array, so a caller holding the old
            // array keeps the previous batch's bytes.
            WikiPageRowVersionControl = GetRowVersionControl("WikiPageRowVersionControl", batchControls);
            BlogPostRowVersionControl = GetRowVersionControl("BlogPostRowVersionControl", batchControls);
            MediaGalleryFileRowVersionControl = GetRowVersionControl("MediaGalleryFileRowVersionControl", batchControls);
            ForumThreadRowVersionControl = GetRowVersionControl("ForumThreadRowVersionControl", batchControls);
            ForumThreadReplyRowVersionControl = GetRowVersionControl("ForumThreadReplyRowVersionControl", batchControls);
            StatusMessageRowVersionControl = GetRowVersionControl("StatusMessageRowVersionControl", batchControls);
            CalendarEventRowVersionControl = GetRowVersionControl("CalendarEventRowVersionControl", batchControls);
            IdeaRowVersionControl = GetRowVersionControl("IdeaRowVersionControl", batchControls);
            ConversationMessageRowVersionControl = GetRowVersionControl("ConversationMessageRowVersionControl", batchControls);
            KnowledgeManagementDocumentRowVersionControl = GetRowVersionControl("KnowledgeManagementDocumentRowVersionControl", batchControls);
            ContentRowVersionControl = GetRowVersionControl("ContentRowVersionControl", batchControls);

            HelpfulnessRowVersionControl = GetRowVersionControl("HelpfulnessRowVersionControl", batchControls);

            ArticleRowVersionControl = GetRowVersionControl("ArticleRowVersionControl", batchControls);

            LeaderboardRowVersionControl = GetRowVersionControl("LeaderboardRowVersionControl", batchControls);

            WikiRowVersionControl = GetRowVersionControl("WikiRowVersionControl", batchControls);
            BlogRowVersionControl = GetRowVersionControl("BlogRowVersionControl", batchControls);
            MediaGalleryRowVersionControl = GetRowVersionControl("MediaGalleryRowVersionControl", batchControls);
            ForumRowVersionControl = GetRowVersionControl("ForumRowVersionControl", batchControls);
            CalendarRowVersionControl = GetRowVersionControl("CalendarRowVersionControl", batchControls);
            IdeationRowVersionControl = GetRowVersionControl("IdeationRowVersionControl", batchControls);
            KnowledgeManagementCollectionRowVersionControl = GetRowVersionControl("KnowledgeManagementCollectionRowVersionControl", batchControls);
            ArticleCollectionRowVersionControl = GetRowVersionControl("ArticleCollectionRowVersionControl", batchControls);
            ApplicationRowVersionControl = GetRowVersionControl("ApplicationRowVersionControl", batchControls);
            GroupRowVersionControl = GetRowVersionControl("GroupRowVersionControl", batchControls);
            ContainerRowVersionControl = GetRowVersionControl("ContainerRowVersionControl", batchControls);

            RatingRowVersionControl = GetRowVersionControl("RatingRowVersionControl", batchControls);
            VoteRowVersionControl = GetRowVersionControl("VoteRowVersionControl", batchControls);
            UserRowVersionControl = GetRowVersionControl("UserRowVersionControl", batchControls);
            SearchRowVersionControl = GetRowVersionControl("SearchRowVersionControl", batchControls);
            RoleRowVersionControl = GetRowVersionControl("RoleRowVersionControl", batchControls);

            CommentRowVersionControl = GetRowVersionControl("CommentRowVersionControl", batchControls);
            BlogPostCommentRowVersionControl = GetRowVersionControl("BlogPostCommentRowVersionControl", batchControls);
            ForumThreadCommentRowVersionControl = GetRowVersionControl("ForumThreadCommentRowVersionControl", batchControls);
            ForumThreadReplyCommentRowVersionControl = GetRowVersionControl("ForumThreadReplyCommentRowVersionControl", batchControls);
            MediaGalleryFileCommentRowVersionControl = GetRowVersionControl("MediaGalleryFileCommentRowVersionControl", batchControls);
            CalendarEventCommentRowVersionControl = GetRowVersionControl("CalendarEventCommentRowVersionControl", batchControls);
            IdeaCommentRowVersionControl = GetRowVersionControl("IdeaCommentRowVersionControl", batchControls);
            KnowledgeManagementDocumentCommentRowVersionControl = GetRowVersionControl("KnowledgeManagementDocumentCommentRowVersionControl", batchControls);
            LeaderboardCommentRowVersionControl = GetRowVersionControl("LeaderboardCommentRowVersionControl", batchControls);
            StatusMessageCommentRowVersionControl = GetRowVersionControl("StatusMessageCommentRowVersionControl", batchControls);
            WikiPageCommentRowVersionControl = GetRowVersionControl("WikiPageCommentRowVersionControl", batchControls);
            ArticleCommentRowVersionControl = GetRowVersionControl("ArticleCommentRowVersionControl", batchControls);

            // A missing IndexPlanContentView or IndexPlanUserActivity row throws here, after every
            // field above has already been overwritten with this batch's values.
            short.TryParse(batchControls.First(c => c.ControlName.Equals("IndexPlanContentView")).ControlValue, out IndexPlanContentView);
            short.TryParse(batchControls.First(c => c.ControlName.Equals("IndexPlanUserActivity")).ControlValue, out IndexPlanUserActivity);
             
            var finishTimeUtc = DateTime.UtcNow;

            //Fire Event
            var finishedEventArgs = new FinishedEventArgs(startTimeUtc, finishTimeUtc);
            // Only reached when nothing above threw, so a failure leaves a Starting log entry with
            // no matching Finished entry.
            FinishedEvent?.Invoke(null, finishedEventArgs);
        }

        /// <summary>
        /// Passes caller-built pairs straight to the provider, which updates only rows whose
        /// ControlName already exists in ReportingControl. The fields of this object are not
        /// refreshed from what is written.
        /// </summary>
        public async Task UpdateControlValues(IEnumerable<BatchControl> controls)
        {
            var startTimeUtc = DateTime.UtcNow;

            var startingEventArgs = new StartingEventArgs();
            StartingEvent?.Invoke(null, startingEventArgs);

            await DataProvider.UpdateControlValues(controls).ConfigureAwait(false);

            var finishTimeUtc = DateTime.UtcNow;
            var finishedEventArgs = new FinishedEventArgs(startTimeUtc, finishTimeUtc);
            FinishedEvent?.Invoke(null, finishedEventArgs);
        }

        /// <summary>
        /// The provider reads BatchId and the Max fields through Instance() rather than from a
        /// parameter. The end date it stores is the moment this method started, not when it
        /// finished.
        /// </summary>
        public async Task CloseBatch()
        {
            var startTimeUtc = DateTime.UtcNow;

            var startingEventArgs = new StartingEventArgs();
            StartingEvent?.Invoke(null, startingEventArgs);

            // Inside Close, the new control values are written first and the batch end date
            // second.
            await DataProvider.Close(startTimeUtc).ConfigureAwait(false);

            var finishTimeUtc = DateTime.UtcNow;
            var finishedEventArgs = new FinishedEventArgs(startTimeUtc, finishTimeUtc);
            FinishedEvent?.Invoke(null, finishedEventArgs);
        }

        /// <summary>
        /// The sender is null for every invocation made in this class.
        /// </summary>
        private void BatchStarting(System.Reflection.MethodBase sender, StartingEventArgs args)
        {
            Log.Information("[Starting] Batch Create.");
        }

        private void BatchFinished(System.Reflection.MethodBase sender, FinishedEventArgs args)
        {
            // Uses BatchId as it is at logging time. After UpdateControlValues or CloseBatch it
            // still shows the id set by the last CreateBatch, or 0 if CreateBatch has not run.
            Log.Information("[Finished] BatchCreate: BatchId = " + BatchId + ".  Duration = " + args.Elapsed.TotalMilliseconds + " ms.");
        }

        #endregion
        #region Helper Methods
        /// <summary>
        /// Never returns null; it returns an empty array when the list is empty, the name is
        /// missing, the value is null or empty, the value lacks the "0x" prefix, or the value fails
        /// to parse. Example: "0x00000000000007D1" parses as 2001 and yields the bytes 00 00 00 00
        /// 00 00 07 D1.
        /// </summary>
        public byte[] GetRowVersionControl(string controlName, IList<BatchControl> batchControls)
        {
            byte[] result = new byte[0];

            if (!batchControls.Any())
            {
                return result;
            }

            try
            {
                // Uses First rather than FirstOrDefault, so a missing name throws and falls into
                // the catch below.
                var control = batchControls.First(c => c.ControlName.Equals(controlName));

                if (string.IsNullOrEmpty(control.ControlValue))
                {
                    return result;
                }

                // The check is case-sensitive, so an uppercase "0X" prefix is rejected.
                if (!control.ControlValue.StartsWith("0x"))
                {
                    return result;
                }

                return StringToByteArray(control.ControlValue);
            }
            catch (Exception)
            {
                // Also absorbs FormatException and OverflowException from StringToByteArray, for
                // example an input with more than 16 hex digits.
                return result;
            }
        }

        /// <summary>
        /// Applies the same rules to a bare string. A value of just "0x", which the close writes
        /// for an empty array, leaves nothing to parse, throws inside StringToByteArray, and
        /// returns an empty array.
        /// </summary>
        public byte[] GetRowVersionControl(string controlValue)
        {
            byte[] result = new byte[0];

            if (string.IsNullOrEmpty(controlValue))
            {
                return result;
            }

            try
            {   
                if (!controlValue.StartsWith("0x"))
                {
                    return result;
                }

                return StringToByteArray(controlValue);
            }
            catch (Exception)
            {
                return result;
            } 
        }

        /// <summary>
        /// Drops the "0x", parses the rest as an unsigned 64-bit hex number, and reverses
        /// BitConverter's bytes. On a little-endian machine this gives big-endian order, matching
        /// the hex digits read left to right. Any 1 to 16 digits give exactly 8 bytes, left-padded
        /// with zeros: "0x1A" becomes seven 00 bytes followed by 1A.
        /// </summary>
        private byte[] StringToByteArray(String input)
        {
            return BitConverter.GetBytes(UInt64.Parse(input.Substring(2), System.Globalization.NumberStyles.HexNumber)).Reverse().ToArray();
        }
        #endregion
    }
}
