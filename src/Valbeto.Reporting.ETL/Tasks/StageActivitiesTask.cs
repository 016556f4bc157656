/*
 * Stages community activity rows into StagingActivities by running one large source query over an
 * incremental window. The SQL reshapes each kind of activity into one common form: primary and
 * secondary content ids, acting user, a numeric activity type, a timestamp and a row version. It
 * then collapses repeated rows. Its four parameters come from Batch.Instance() control values,
 * read when PopulateQuery is read: a row-version range for most kinds and a date range for kinds
 * filtered on a date column. A second, parameterless query returns the highest row version and
 * latest activity date held in the staging table as named control values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Overrides the StageTask members that name the destination table, its key columns, the two
    /// connection strings and the two queries. It keeps no instance state beyond what the base
    /// holds, so every Query and parameter list it returns is rebuilt on each property read.
    /// </summary>
    public class StageActivitiesTask : StageTask
    {
        #region Fields & Constructors

        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            DECLARE  @FormerMemberId UNIQUEIDENTIFIER

            SELECT  @FormerMemberId = MembershipID
            FROM    dbo.cs_Users
            WHERE   UserName = 'FormerMember'

            /*
            --1     Blog Post
            --2     Forum Post
            --3     Media Post
            --4     Wiki Page
            --5     New Status Message
            --6     Calendar Event
            --7     Idea
            --8     Forum Reply
            --9     Comment
            --10    Wiki Page Revision
            --11    Rating
            --12    Add Tag
            --13    Vote on a Poll
            --14    Suggested Answer
            --15    Verified Answer
            --16    Daily Subscriptions
            --17    Weekly Subscriptions
            --18    Bookmarking/Favoriting
            --19    Private Conversations
            --20    Requesting friendship
            --21    Invite a user to a group
            --22    Accepting a friend request
            --23    File download
            --24    Like
            --25    Follow a user
            --26    Create a group
            --27    Create an application
            --28    Register for the community
            --29    Log into the community
            --30    Report abuse
            --31    Appeal abuse
            --32    Edit a thread
            --33    Move a post or thread
            --34    Split or merge threads
            --35    Delete or ban a user
            --36    Mention
            --37    New Application Subscription
            --38    New Content Subscription
            --39    Content Quality Vote
            --40    Interest Vote
            --41    Answer Verification Vote
            --42    Idea Vote
            --43    Calendar event registration
            --44    Added user to group
            --45    Added role to group
            --46    Knowledge Management Document
            --47    Created Leaderboard
            --48    Create Article
            --49    Edit Article
            --50    Helpful Article Vote
            --50    Unhelpful Article Vote
            */

SELECT DISTINCT 
		PrimaryContentId, 
		SecondaryContentId,
		ActivityUserId,
		ActivityTypeId,
		ActivityDateUtc,
        MAX(RowVersionId) AS RowVersionId
FROM 
	(

            SELECT  bp.ContentId AS PrimaryContentId,
                    bp.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(1 AS INT) AS ActivityTypeId,                 -- Blog Post
                    CAST(bp.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    bp.RowVersionId
            FROM    dbo.te_Blog_Posts bp
            INNER JOIN dbo.te_Blog_Blogs b ON bp.BlogId = b.BlogId
            INNER JOIN dbo.cs_Groups g ON b.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON bp.UserId = u.UserID
            WHERE   bp.RowVersionId >= @StartRowVersionId  
                AND bp.RowVersionId <= @EndRowVersionId
                AND bp.IsHidden = 0

            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(2 AS INT) AS ActivityTypeId,                 -- Forum Thread
                    CAST(ft.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    ft.RowVersionId
            FROM    dbo.te_Forum_Threads ft
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON ft.UserId = u.UserID
            WHERE   ft.RowVersionId >= @StartRowVersionId  
                AND ft.RowVersionId <= @EndRowVersionId
                AND ft.IsHidden = 0

            UNION ALL

            SELECT  ff.ContentId AS PrimaryContentId,
                    ff.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(3 AS INT) AS ActivityTypeId,                 -- Media Post
                    CAST(ff.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    ff.RowVersionId
            FROM    dbo.te_FileGallery_Files ff
            INNER JOIN dbo.te_FileGallery_FileGalleries f ON ff.FileGalleryId = f.FileGalleryId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON ff.UserId = u.UserID
            WHERE   ff.RowVersionId >= @StartRowVersionId  
                AND ff.RowVersionId <= @EndRowVersionId
                AND ff.IsHidden = 0

            UNION ALL

            SELECT  wp.ContentID AS PrimaryContentId,
                    wp.ContentID AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(4 AS INT) AS ActivityTypeId,                 -- Wiki Page    
                    CAST(wp.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    wp.RowVersionId
            FROM    dbo.cs_Wiki_Pages wp
            INNER JOIN dbo.cs_Wiki_Wikis w ON wp.WikiId = w.WikiId
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON wp.UserId = u.UserID   
            WHERE   wp.RowVersionId >= @StartRowVersionId  
                AND wp.RowVersionId <= @EndRowVersionId

            UNION ALL
    
            SELECT  ass.StoryId AS PrimaryContentId,
                    ass.StoryId AS SecondaryContentId,
                    (SELECT TOP 1 u.MembershipID 
                        FROM dbo.te_ActivityStream_StoryActors sa 
                        INNER JOIN dbo.cs_Users u ON sa.UserId = u.UserID
                        WHERE sa.StoryId = ass.StoryId
                        ORDER BY sa.CreatedUtcDate ASC) AS ActivityUserId,
                    CAST(5 AS INT) AS ActivityTypeId,                 -- New Status Message
                    CAST(ass.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc, 
                    ass.RowVersionId
            FROM    dbo.te_ActivityStream_Stories   ass
            WHERE   ass.StoryTypeId = '276A9E51-2839-4AE9-8291-E3F24B49CBC4'
                AND ass.RowVersionId >= @StartRowVersionId
                AND ass.RowVersionId <= @EndRowVersionId
                AND ass.IsHidden = 0
        
            UNION ALL

            SELECT  e.ContentId AS PrimaryContentId,
                    e.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(6 AS INT) AS ActivityTypeId,                 -- Calendar Event
                    CAST(e.EventCreateDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    e.RowVersionId
            FROM    dbo.valbeto_Calendar_Event e
            INNER JOIN dbo.valbeto_Calendar c ON e.CalendarId = c.CalendarId
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON e.EventCreatorId = u.UserID   
            WHERE   e.RowVersionId >= @StartRowVersionId   
                AND e.RowVersionId <= @EndRowVersionId
                AND e.IsHidden = 0
                AND c.IsDeleted = 0
                AND e.IsDeleted = 0
        
            UNION ALL

            SELECT  i.Id AS PrimaryContentId,
                    i.Id AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(7 AS INT) AS ActivityTypeId,                 -- Idea
                    CAST(i.CreatedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    i.RowVersionId
            FROM    dbo.valbeto_Ideas_Ideas i
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON i.AuthorUserId = u.UserID 
            WHERE   i.RowVersionId >= @StartRowVersionId   
                AND i.RowVersionId <= @EndRowVersionId
                AND i.IsSuspectedAbusive = 0

            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ftr.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(8 AS INT) AS ActivityTypeId,                 -- Forum Reply
                    CAST(ftr.ThreadReplyDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    ftr.RowVersionId
            FROM    dbo.te_Forum_ThreadReplies ftr
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON ftr.UserId = u.UserID
            WHERE   ftr.RowVersionId >= @StartRowVersionId 
                AND ftr.RowVersionId <= @EndRowVersionId
                AND ftr.IsHidden = 0

            UNION ALL

            SELECT  c.ContentId AS PrimaryContentId,
                    c.CommentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(9 AS INT) AS ActivityTypeId,                 -- Comment
                    CAST(c.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    c.RowVersionId
            FROM    dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Content_Contents cc ON c.CommentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE   c.RowVersionId >= @StartRowVersionId   
                AND c.RowVersionId <= @EndRowVersionId
                AND c.IsHidden = 0
    
            UNION ALL
                
            SELECT  wp.ContentID AS PrimaryContentId,
                    wp.ContentID AS SecondaryContentId,
                    wpru.MembershipID AS ActivityUserId,
                    CAST(10 AS INT) AS ActivityTypeId,                -- Wiki Page Revision
                    CAST(wpr.LastModifiedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    wpr.RowVersionId
            FROM    dbo.cs_Wiki_Pages wp 
            INNER JOIN dbo.cs_Wiki_PageRevisions wpr ON wp.PageId = wpr.PageId
            INNER JOIN dbo.cs_Wiki_Wikis w ON wp.WikiId = w.WikiId
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users wpru ON wpr.UserId = wpru.UserID
            WHERE   wpr.RowVersionId >= @StartRowVersionId
                AND wpr.RowVersionId <= @EndRowVersionId
        
            UNION ALL

            SELECT  r.ContentId AS PrimaryContentId,
                    r.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(11 AS INT) AS ActivityTypeId,                -- New Rating
                    CAST(r.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    r.RowVersionId
            FROM    dbo.te_Content_ContentUserRatings r
            INNER JOIN dbo.te_Content_Contents cc ON r.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON r.CreatedUserId = u.UserID
            WHERE   r.RowVersionId >= @StartRowVersionId
                AND r.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT ct.ContentId AS PrimaryContentId,
                    ct.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(12 AS INT) AS ActivityTypeId,                -- Add a Tag
                    CAST(ct.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    ct.RowVersionId
            FROM    dbo.te_Content_TaggedContent ct
            INNER JOIN dbo.te_Content_Contents cc ON ct.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON ct.UserId = u.UserID
            WHERE   ct.RowVersionId >= @StartRowVersionId
                AND ct.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  p.ContentId AS PrimaryContentId,
                    p.ContentId AS SecondaryContentId,
                    vu.MembershipID AS ActivityUserId,
                    CAST(13 AS INT) AS ActivityTypeId,                -- Vote on a Poll
                    CAST(v.VoteDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    v.RowVersionId
            FROM    dbo.te_EmbeddedPolls_Vote v
            INNER JOIN dbo.te_EmbeddedPolls_Poll p ON v.PollId = p.PollId
            INNER JOIN dbo.te_Content_Contents cc ON p.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users vu ON v.UserId = vu.UserID
            WHERE   v.RowVersionId >= @StartRowVersionId
                AND v.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  r.ContentId AS PrimaryContentId,
                    r.ContentId AS SecondaryContentId,
                    su.MembershipID AS ActivityUserId,
                    CAST(14 AS INT) AS ActivityTypeId,                -- Suggested Answer
                    CAST(r.AnswerSuggestedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    r.RowVersionId
            FROM    dbo.te_Forum_ThreadReplies r
            INNER JOIN dbo.cs_Users su ON r.AnswerSuggestedByUserId = su.UserID
            INNER JOIN dbo.te_Forum_Threads t ON r.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            WHERE   r.RowVersionId >= @StartRowVersionId
                AND r.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  r.ContentId AS PrimaryContentId,
                    r.ContentId AS SecondaryContentId,
                    vu.MembershipID AS ActivityUserId,
                    CAST(15 AS INT) AS ActivityTypeId,                -- Verified Answer
                    CAST(COALESCE(r.AnswerVerifiedUtcDate, r.ThreadReplyDateUtc) AS DATETIME2(0)) AS ActivityDateUtc,
                    r.RowVersionId
            FROM    dbo.te_Forum_ThreadReplies r
            INNER JOIN dbo.te_Forum_Threads t ON r.ThreadId = t.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON t.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users vu ON r.AnswerVerifiedByUserId = vu.UserID
            WHERE   r.RowVersionId >= @StartRowVersionId
                AND r.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(16 AS INT) AS ActivityTypeId,                -- Daily Subscriptions
                    CAST(es.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    es.RowVersionId
            FROM    dbo.te_EmailDigest_Subscription es
            INNER JOIN dbo.cs_Users u ON es.UserId = u.UserID
            INNER JOIN dbo.cs_Groups g ON es.ContextId = g.GroupID AND es.Context = 'group' AND es.Frequency = 1
            WHERE   es.RowVersionId >= @StartRowVersionId
                AND es.RowVersionId <= @EndRowVersionId
            
            UNION ALL

            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(17 AS INT) AS ActivityTypeId,                -- Weekly Subscriptions
                    CAST(es.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    es.RowVersionId
            FROM    dbo.te_EmailDigest_Subscription es
            INNER JOIN dbo.cs_Users u ON es.UserId = u.UserID
            INNER JOIN dbo.cs_Groups g ON es.ContextId = g.GroupID AND es.Context = 'group' AND es.Frequency = 7
            WHERE   es.RowVersionId >= @StartRowVersionId
                AND es.RowVersionId <= @EndRowVersionId

            UNION ALL
            
            SELECT  cub.ContentId AS PrimaryContentId,
                    cub.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(18 AS INT) AS ActivityTypeId,                -- Bookmarking/Favoriting
                    CAST(cub.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    cub.RowVersionId
            FROM    dbo.te_Content_ContentUserBookmarks     cub
            INNER JOIN dbo.te_Content_Contents cc ON cub.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON cub.CreatedUserId = u.UserID
            WHERE   cub.RowVersionId >= @StartRowVersionId
                AND cub.RowVersionId <= @EndRowVersionId
            
            UNION ALL


            --Using FormerMember when user is not found due to orphaned users.
            --Orphaned UserId's remain in this table due to how conversations are unique by participants.
            SELECT  cm.MessageId AS PrimaryContentId,
                    cm.MessageId AS SecondaryContentId,
                    ISNULL(u.MembershipID, @FormerMemberId) AS ActivityUserId,
                    CAST(19 AS INT) AS ActivityTypeId,                -- Private Conversations
                    CAST(cm.CreatedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    cm.RowVersionId
            FROM    dbo.te_ConversationMessages cm
            LEFT OUTER JOIN dbo.cs_Users u ON cm.AuthorId = u.UserID
            WHERE   cm.RowVersionId >= @StartRowVersionId
                AND cm.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ru.MembershipID AS PrimaryContentId,
                    ru.MembershipID AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(20 AS INT) AS ActivityTypeId,                -- Sending a friend request
                    CAST(f.CreatedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    f.RowVersionId
            FROM    dbo.cs_FriendRequests f
            INNER JOIN dbo.cs_Users u ON f.RequestorUserID = u.UserID
            INNER JOIN dbo.cs_Users ru ON f.RequesteeUserID = ru.UserID
            WHERE   f.FriendshipState <> 2 
                AND f.RowVersionId >= @StartRowVersionId
                AND f.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(21 AS INT) AS ActivityTypeId,                -- Group Invite
                    CAST(ui.DateInvitedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    ui.RowVersionId
            FROM    dbo.cs_UserInvitation ui
            INNER JOIN dbo.cs_Users u ON ui.UserID = u.UserID
            INNER JOIN dbo.cs_Groups g ON ui.GroupID = g.GroupID
            WHERE   ui.RowVersionId >= @StartRowVersionId
                AND ui.RowVersionId <= @EndRowVersionId
              
            UNION ALL

            SELECT  ru.MembershipID AS PrimaryContentId,
                    ru.MembershipID AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(22 AS INT) AS ActivityTypeId,                -- Accepting a friend request
                    CAST(f.LastModifiedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    f.RowVersionId
            FROM    dbo.cs_FriendRequests f
            INNER JOIN dbo.cs_Users u ON f.RequesteeUserID = u.UserID
            INNER JOIN dbo.cs_Users ru ON f.RequestorUserID = ru.UserID
            WHERE   f.FriendshipState = 2
                AND f.RowVersionId >= @StartRowVersionId
                AND f.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ff.ContentId AS PrimaryContentId,
                    ff.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(23 AS INT) AS ActivityTypeId,                -- File download
                    CAST(fd.DownloadDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    fd.RowVersionId
            FROM    dbo.te_FileGallery_FileDownloads fd
            INNER JOIN dbo.te_FileGallery_Files ff ON fd.FileId = ff.FileId
            INNER JOIN dbo.te_FileGallery_FileGalleries fg ON ff.FileGalleryId = fg.FileGalleryId
            INNER JOIN dbo.cs_Groups g ON fg.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON fd.UserId = u.UserID
            WHERE   fd.RowVersionId >= @StartRowVersionId
                AND fd.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  l.ContentId AS PrimaryContentId,
                    l.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(24 AS INT) AS ActivityTypeId,                -- Like
                    CAST(l.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    l.RowVersionId
            FROM    dbo.te_Content_ContentUserLikes l
            INNER JOIN dbo.te_Content_Contents cc ON l.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON l.CreatedUserId = u.UserID
            WHERE   l.RowVersionId >= @StartRowVersionId
                AND l.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  fu.MembershipID AS PrimaryContentId,
                    fu.MembershipID AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(25 AS INT) AS ActivityTypeId,                -- Follow user
                    CAST(f.CreatedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    f.RowVersionId
            FROM    dbo.cs_Followers f
            INNER JOIN dbo.cs_Users u ON f.FollowerUserID = u.UserID
            INNER JOIN dbo.cs_Users fu ON f.UserID = fu.UserID
            WHERE   f.RowVersionId >= @StartRowVersionId
                AND f.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(26 AS INT) AS ActivityTypeId,                -- Create a group
                    CAST(g.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    g.RowVersionId
            FROM    dbo.cs_Groups g
            INNER JOIN dbo.cs_Users u ON g.CreatedUserId = u.UserID
            WHERE   g.RowVersionId >= @StartRowVersionId
                AND g.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  b.NodeId AS PrimaryContentId,
                    b.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Blog
                    CAST(ISNULL(b.DateCreatedUtc,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    b.RowVersionId
            FROM    dbo.te_Blog_Blogs b
            INNER JOIN dbo.cs_Groups g ON b.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON b.CreatedUserId = u.UserID
            WHERE   b.RowVersionId >= @StartRowVersionId
                AND b.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  f.NodeId AS PrimaryContentId,
                    f.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Forum
                    CAST(ISNULL(f.DateCreatedUtc,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    f.RowVersionId
            FROM    dbo.te_Forum_Forums f
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON f.CreatedUserId = u.UserID
            WHERE   f.RowVersionId >= @StartRowVersionId
                AND f.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  f.NodeId AS PrimaryContentId,
                    f.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Media Gallery
                    CAST(ISNULL(f.DateCreatedUtc,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    f.RowVersionId
            FROM    dbo.te_FileGallery_FileGalleries f
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON f.CreatedUserId = u.UserID
            WHERE   f.RowVersionId >= @StartRowVersionId
                AND f.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  w.NodeId AS PrimaryContentId,
                    w.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Wiki
                    CAST(ISNULL(w.CreatedUtcDate,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    w.RowVersionId
            FROM    dbo.cs_Wiki_Wikis w
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON w.CreatedUserId = u.UserID
            WHERE   w.RowVersionId >= @StartRowVersionId
                AND w.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  c.NodeId AS PrimaryContentId,
                    c.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Calendar
                    CAST(c.CalendarCreateDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    c.RowVersionId
            FROM    dbo.valbeto_Calendar c
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON c.CalendarCreator = u.UserID
            WHERE   c.RowVersionId >= @StartRowVersionId
                AND c.RowVersionId <= @EndRowVersionId
                AND c.IsDeleted = 0

            UNION ALL

            SELECT  c.Id AS PrimaryContentId,
                    c.Id AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Ideation
                    CAST(c.CreatedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    c.RowVersionId
            FROM    dbo.valbeto_Ideas_Challenges c
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE   c.RowVersionId >= @StartRowVersionId
                AND c.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  km.Id AS PrimaryContentId,
                    km.Id AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Knowledge Management Collection
                    CAST(ISNULL(km.CreateDateUtc,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    km.RowVersionId
            FROM    dbo.te_KnowledgeManagement_Application km
            INNER JOIN dbo.cs_Groups g ON km.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON km.CreatedByUser = u.UserID
            WHERE   km.RowVersionId >= @StartRowVersionId
                AND km.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT	c.CollectionId AS PrimaryContentId,
                    c.CollectionId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(27 AS INT) AS ActivityTypeId,                -- Create an application Collection
                    CAST(ISNULL(c.CreatedDateUtc,'1900-01-01 00:00:00') AS DATETIME2(0)) AS ActivityDateUtc,
                    c.RowVersionId
            FROM    dbo.te_Article_Collection c
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE c.IsDeleted = 0
                AND c.RowVersionId >= @StartRowVersionId
                AND c.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  MembershipID AS PrimaryContentId,
                    MembershipID AS SecondaryContentId,
                    MembershipID AS ActivityUserId,
                    CAST(28 AS INT)AS ActivityTypeId,                 -- Register for the community
                    CAST(CreateDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.cs_Users
            WHERE   CreateDateUtc >= @SourceLastUpdatedUtcDate 
                AND CreateDateUtc <= @SourceMaxLastUpdatedUtcDate

            UNION ALL

            SELECT  u.MembershipID AS PrimaryContentId,
                    u.MembershipID AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(29 AS INT) AS ActivityTypeId,                -- Log into the community
                    CAST(u.LastLoginUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.cs_Users u
            WHERE   u.LastLoginUtcDate >= @SourceLastUpdatedUtcDate
                AND u.LastLoginUtcDate <= @SourceMaxLastUpdatedUtcDate

            UNION ALL

            SELECT  a.ContentId AS PrimaryContentId,
                    a.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(30 AS INT) AS ActivityTypeId,                -- Report abuse
                    CAST(a.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    a.RowVersionId
            FROM    dbo.te_Content_AbuseReports a            
            INNER JOIN dbo.te_Content_Contents cc ON a.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON a.CreatedUserId = u.UserID
            WHERE   a.RowVersionId >= @StartRowVersionId
                AND a.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  caa.ContentId AS PrimaryContentId,
                    caa.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(31 AS INT) AS ActivityTypeId,                -- Appeal abuse
                    CAST(caa.AuthorResponseUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Content_AbuseAppeals caa
            INNER JOIN dbo.te_Content_Contents cc ON caa.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentDetails ccd ON caa.ContentId = ccd.ContentId
            INNER JOIN dbo.cs_Users u ON ccd.AuthorId = u.UserID
            WHERE   caa.AuthorResponseUtcDate IS NOT NULL
                AND caa.RowVersionId >= @StartRowVersionId
                AND caa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(32 AS INT)  AS ActivityTypeId,               -- Edit a thread
                    CAST(aaa.ModerationDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    aaa.RowVersionId
            FROM    dbo.te_Audit_ActionAudits aaa
            INNER JOIN dbo.te_Forum_Threads ft ON aaa.ContentId = ft.ThreadId AND aaa.ActionId = 2 AND aaa.ApplicationTypeId = 0 AND aaa.ContentTypeId = 0
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON aaa.ModeratorUserId = u.UserID
            WHERE   aaa.RowVersionId >= @StartRowVersionId
                    AND aaa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(33 AS INT) AS ActivityTypeId,                -- Move a post or thread
                    CAST(aaa.ModerationDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    aaa.RowVersionId
            FROM    dbo.te_Audit_ActionAudits aaa
            INNER JOIN dbo.te_Forum_Threads ft ON aaa.ContentId = ft.ThreadId AND aaa.ActionId = 3 AND aaa.ApplicationTypeId = 0 AND aaa.ContentTypeId = 0
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON aaa.ModeratorUserId = u.UserID
            WHERE   aaa.RowVersionId >= @StartRowVersionId
                AND aaa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ftr.ContentId AS PrimaryContentId,
                    ftr.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(34 AS INT) AS ActivityTypeId,                -- Split or merge threads
                    CAST(aaa.ModerationDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    aaa.RowVersionId
            FROM    dbo.te_Audit_ActionAudits aaa
            INNER JOIN dbo.te_Forum_ThreadReplies ftr ON aaa.ContentId = ftr.ThreadReplyId AND aaa.ActionId = 7 AND aaa.ApplicationTypeId = 0 AND aaa.ContentTypeId = 1 
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON aaa.ModeratorUserId = u.UserID
            WHERE   aaa.RowVersionId >= @StartRowVersionId
                AND aaa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(34 AS INT) AS ActivityTypeId,                -- Split or merge threads
                    CAST(aaa.ModerationDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    aaa.RowVersionId
            FROM    dbo.te_Audit_ActionAudits aaa
            INNER JOIN dbo.te_Forum_Threads ft ON aaa.ContentId = ft.ThreadId AND aaa.ActionId = 8 AND aaa.ApplicationTypeId = 0 AND aaa.ContentTypeId = 0
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON aaa.ModeratorUserId = u.UserID
            WHERE   aaa.RowVersionId >= @StartRowVersionId
                AND aaa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS PrimaryContentId,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(35 AS INT) AS ActivityTypeId,                -- Delete or ban a user
                    CAST(aa.ModerationDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    aa.RowVersionId
            FROM    dbo.te_Audit_ActionAudits aa
            INNER JOIN dbo.cs_Users u ON aa.UserId = u.UserID AND aa.ActionId = 12
            WHERE   aa.RowVersionId >= @StartRowVersionId
                AND aa.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  m.MentioningContentId AS PrimaryContentId,
                    m.MentionedContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(36 AS INT) AS ActivityTypeId,                -- Mention
                    CAST(m.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    m.RowVersionId
            FROM    dbo.te_Content_Mentions m
            INNER JOIN dbo.te_Content_Contents cc ON m.MentionedContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON m.UserId = u.UserID
            WHERE   m.RowVersionId >= @StartRowVersionId
                AND m.RowVersionId <= @EndRowVersionId
            
            UNION ALL 

            SELECT  cas.ApplicationId AS PrimaryContentId,
                    cas.ApplicationId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(37 AS INT) AS ActivityTypeId,                -- New Application Subscription
                    CAST(cas.DateCreatedUtc AS DATETIME2(0))  AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Content_ApplicationSubscriptions cas
            INNER JOIN dbo.te_Content_Applications ca ON cas.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.cs_Users u ON cas.UserId = u.UserID
            WHERE   cas.DateCreatedUtc  >= @SourceLastUpdatedUtcDate
                AND cas.DateCreatedUtc  <= @SourceMaxLastUpdatedUtcDate

            UNION ALL

            SELECT  ccs.ContentId AS PrimaryContentId,
                    ccs.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(38 AS INT) AS ActivityTypeId,                -- New Content Subscription
                    CAST(ccs.DateCreatedUtc AS DATETIME2(0))  AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Content_ContentSubscriptions ccs
            INNER JOIN dbo.te_Content_Contents cc ON ccs.ContentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON ccs.UserId = u.UserID
            WHERE   ccs.DateCreatedUtc  >= @SourceLastUpdatedUtcDate
                AND ccs.DateCreatedUtc  <= @SourceMaxLastUpdatedUtcDate
    
            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(39 AS INT) AS ActivityTypeId,                -- Content Quality Vote Forum Thread
                    CAST(ftv.CreatedUtcDate AS DATETIME2(0))  AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Forum_ThreadVotes ftv
            INNER JOIN dbo.te_Forum_Threads ft ON ftv.ThreadId = ft.ThreadId
            INNER JOIN dbo.cs_Users u ON ftv.UserId = u.UserID
            WHERE   ftv.CreatedUtcDate  >= @SourceLastUpdatedUtcDate
                AND ftv.CreatedUtcDate  <= @SourceMaxLastUpdatedUtcDate
                AND ftv.VoteType = 1
    
            UNION ALL

            SELECT  ft.ContentId AS PrimaryContentId,
                    ft.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(40 AS INT) AS ActivityTypeId,                -- Interest Vote Forum Thread
                    CAST(ftv.CreatedUtcDate AS DATETIME2(0))  AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Forum_ThreadVotes ftv
            INNER JOIN dbo.te_Forum_Threads ft ON ftv.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON ftv.UserId = u.UserID
            WHERE   ftv.CreatedUtcDate  >= @SourceLastUpdatedUtcDate
                AND ftv.CreatedUtcDate  <= @SourceMaxLastUpdatedUtcDate
                AND ftv.VoteType = 0
    
            UNION ALL

            SELECT  ftr.ContentId AS PrimaryContentId,
                    ftr.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(39 AS INT) AS ActivityTypeId,                -- Content Quality Vote Forum Thread Reply
                    CAST(ftrv.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Forum_ThreadReplyVotes ftrv
            INNER JOIN dbo.te_Forum_ThreadReplies ftr ON ftrv.ThreadReplyId = ftr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON ftrv.UserId = u.UserID
            WHERE   ftrv.CreatedUtcDate >= @SourceLastUpdatedUtcDate
                AND ftrv.CreatedUtcDate <= @SourceMaxLastUpdatedUtcDate
                AND ftrv.VoteType = 1
    
            UNION ALL

            SELECT  ftr.ContentId AS PrimaryContentId,
                    ftr.ContentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(41 AS INT) AS ActivityTypeId,                -- Answer Verification Vote Forum Thread Reply
                    CAST(ftrv.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Forum_ThreadReplyVotes ftrv
            INNER JOIN dbo.te_Forum_ThreadReplies ftr ON ftrv.ThreadReplyId = ftr.ThreadReplyId
            INNER JOIN dbo.te_Forum_Threads ft ON ftr.ThreadId = ft.ThreadId
            INNER JOIN dbo.te_Forum_Forums f ON ft.ForumId = f.ForumId
            INNER JOIN dbo.cs_Groups g ON f.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON ftrv.UserId = u.UserID
            WHERE   ftrv.CreatedUtcDate >= @SourceLastUpdatedUtcDate
                AND ftrv.CreatedUtcDate <= @SourceMaxLastUpdatedUtcDate
                AND ftrv.VoteType = 0
    
            UNION ALL

            SELECT  c.CommentId AS PrimaryContentId,
                    c.CommentId AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(39 AS INT) AS ActivityTypeId,                -- Content Quality Vote Comment
                    CAST(cv.CreatedUtcDate AS DATETIME2(0))   AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.te_Comment_CommentVotes cv
            INNER JOIN dbo.te_Comment_Comments c ON cv.CommentId = c.CommentId
            INNER JOIN dbo.te_Content_Contents cc ON c.CommentId = cc.ContentId
            INNER JOIN dbo.cs_Users u ON cv.UserId = u.UserID
            WHERE   cv.CreatedUtcDate   >= @SourceLastUpdatedUtcDate
                AND cv.CreatedUtcDate   <= @SourceMaxLastUpdatedUtcDate
    
            UNION ALL

            SELECT  i.Id AS PrimaryContentId,
                    i.Id AS SecondaryContentId,
                    u.MembershipID AS ActivityUserId,
                    CAST(42 AS INT) AS ActivityTypeId,                -- Idea Vote
                    CAST(iv.CreatedDateUtc AS DATETIME2(0))   AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.valbeto_Ideas_Votes iv
            INNER JOIN dbo.valbeto_Ideas_Ideas i ON iv.IdeaId = i.Id
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            INNER JOIN dbo.cs_Users u ON iv.UserId = u.UserID
            WHERE   iv.CreatedDateUtc   >= @SourceLastUpdatedUtcDate
                AND iv.CreatedDateUtc   <= @SourceMaxLastUpdatedUtcDate

            UNION ALL

            SELECT  e.ContentId AS PrimaryContentId,
                    e.ContentId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(43 AS INT) AS ActivityTypeId,                -- Event Registration
                    CAST(ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) AS DATETIME2(0)) AS ActivityDateUtc,
                    CAST(0 AS BINARY(8)) AS RowVersionId
            FROM    dbo.valbeto_Calendar_EventRegistration er
            INNER JOIN dbo.valbeto_Calendar_Event e ON er.EventId = e.EventId
            INNER JOIN dbo.valbeto_Calendar c ON e.CalendarId = c.CalendarId
            INNER JOIN dbo.cs_Groups g ON c.CalendarContextId = 2 AND c.CalendarContextReferenceId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON er.UserId = u.UserID
            WHERE ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) >= @SourceLastUpdatedUtcDate
                AND ISNULL(er.RegistrationStatusUpdatedDateUtc, er.RegistrationDateUtc) <= @SourceMaxLastUpdatedUtcDate
                AND er.RegistrationStatus = 1
                AND e.IsDeleted = 0
                AND c.IsDeleted = 0 

            UNION ALL
            
            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(44 AS INT) AS ActivityTypeId,                -- Added to group
                    CAST(gm.DateAddedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    gm.RowVersionId
            FROM    dbo.cs_GroupMembers gm
            INNER JOIN dbo.cs_Groups g ON gm.GroupID = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON gm.UserID = u.UserID
            WHERE  gm.RowVersionId >= @StartRowVersionId
                AND gm.RowVersionId <= @EndRowVersionId
            
            UNION ALL

            SELECT  g.NodeId AS PrimaryContentId,
                    g.NodeId AS SecondaryContentId,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(45 AS INT) AS ActivityTypeId,                -- Added role to group
                    CAST(grm.DateAddedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    grm.RowVersionId
            FROM    dbo.cs_GroupRoleMembers grm
            INNER JOIN dbo.cs_Groups g ON grm.GroupID = g.GroupID
            WHERE  grm.RowVersionId >= @StartRowVersionId
                AND grm.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT  kmac.ContentId AS PrimaryContentId,
                    kmac.ContentId AS SecondaryContentId,
                    ISNULL((SELECT TOP 1 u.MembershipID FROM dbo.te_KnowledgeManagement_Content kmc INNER JOIN dbo.cs_Users u ON kmc.AuthorId = u.UserID WHERE kmc.KMContentId = kmac.KMContentId ORDER BY LastLocalUpdateDateUtc), '00000000-0000-0000-0000-000000000000') AS ActivityUserId,
                    CAST(46 AS INT) AS ActivityTypeId,                 -- Knowledge Management Document
                    CAST(kmcd.DateCreatedUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    kmac.RowVersionId
            FROM    dbo.te_KnowledgeManagement_Application_Content kmac
            INNER JOIN dbo.te_KnowledgeManagement_Application kma ON kmac.ApplicationId = kma.Id
            INNER JOIN dbo.cs_Groups g ON kma.GroupId = g.GroupID
            INNER JOIN (SELECT KMContentId, MIN(DatePublishedUtc) AS DateCreatedUtc
                        FROM dbo.te_KnowledgeManagement_Content_Contents
                        GROUP BY KMContentId) kmcd ON kmac.KMContentId = kmcd.KMContentId
            WHERE   kmac.RowVersionId >= @StartRowVersionId  
                AND kmac.RowVersionId <= @EndRowVersionId
                AND kmac.IsHidden = 0


            UNION ALL

            SELECT  l.ContentId AS PrimaryContentId,
                    l.ContentId AS SecondaryContentId,
                    CAST('00000000-0000-0000-0000-000000000000' AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(47 AS INT) AS ActivityTypeId,                 -- Leaderboard
                    CAST(l.CreatedUtcDate AS DATETIME2(0)) AS ActivityDateUtc,
                    l.RowVersionId
            FROM    dbo.te_Leaderboard_Leaderboards l
            INNER JOIN dbo.te_Content_Contents cc ON l.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            WHERE   l.RowVersionId >= @StartRowVersionId  
                AND l.RowVersionId <= @EndRowVersionId

            UNION ALL

            SELECT	av.ArticleId AS PrimaryContentId,
                    av.ArticleId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(48 AS INT) AS ActivityTypeId,              -- Create Article
                    CAST(av.PublishedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    av.RowVersionId
            FROM    dbo.te_Article_Version  av
			INNER JOIN dbo.te_Article a ON av.ArticleId = a.ArticleId
            INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON av.CreatedUserId = u.UserID
            WHERE   a.IsDeleted = 0
                AND c.IsDeleted = 0
                AND a.IsHidden = 0
				AND EXISTS
						(
							SELECT ArticleId,
									VersionId
							FROM 
								(
									SELECT ROW_NUMBER() OVER(PARTITION BY ArticleId ORDER BY PublishedDateUtc ASC) AS RowId,
										ArticleId,
										VersionId,
										CreatedUserId,
										PublishedDateUtc
									FROM	dbo.te_Article_Version
									WHERE	IsPublished = 1
										AND IsDeleted = 0
								) versions
							WHERE RowId = 1
								AND av.ArticleId = ArticleId
								AND av.VersionId = VersionId

						)
				AND EXISTS
						(
							SELECT 1
							FROM dbo.te_Article_Version
							WHERE a.ArticleId = ArticleId
                                AND IsDeleted = 0
								AND RowVersionId >= @StartRowVersionId
								AND RowVersionId <= @EndRowVersionId
						)

            UNION ALL

            SELECT	av.ArticleId AS PrimaryContentId,
                    av.ArticleId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
                    CAST(49 AS INT) AS ActivityTypeId,              -- Edit Article
                    CAST(av.PublishedDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    av.RowVersionId
            FROM    dbo.te_Article_Version  av
            INNER JOIN dbo.te_Article a ON av.ArticleId = a.ArticleId
            INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId            
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON av.CreatedUserId = u.UserID
            WHERE   av.IsPublished = 1
                AND a.IsDeleted = 0
                AND c.IsDeleted = 0
                AND a.IsHidden = 0
                AND av.RowVersionId >= @StartRowVersionId  
                AND av.RowVersionId <= @EndRowVersionId
                AND NOT EXISTS
						(
							SELECT ArticleId,
									VersionId
							FROM 
								(
									SELECT ROW_NUMBER() OVER(PARTITION BY ArticleId ORDER BY PublishedDateUtc ASC) AS RowId,
										ArticleId,
										VersionId,
										CreatedUserId,
										PublishedDateUtc
									FROM	dbo.te_Article_Version
									WHERE	IsPublished = 1
										AND IsDeleted = 0
								) versions
							WHERE RowId = 1
								AND av.ArticleId = ArticleId
								AND av.VersionId = VersionId

						)

            UNION ALL

            SELECT	a.ArticleId AS PrimaryContentId,
					a.ArticleId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
					CAST(50 AS INT) AS ActivityTypeId,			-- Helpful article vote
					CAST(hr.CreateDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    a.RowVersionId
			FROM	dbo.te_Article a
			INNER JOIN dbo.te_Article_HelpfulnessRating hr ON a.ArticleId = hr.ArticleId
			INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId
			INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
			LEFT OUTER JOIN dbo.cs_Users u ON hr.UserId = u.UserID
			WHERE	hr.IsHelpful = 1
                AND a.IsPublished = 1
                AND a.IsDeleted = 0
                AND c.IsDeleted = 0
                AND a.IsHidden = 0
                AND a.RowVersionId >= @StartRowVersionId  
                AND a.RowVersionId <= @EndRowVersionId

            UNION ALL

			SELECT	a.ArticleId AS PrimaryContentId,
					a.ArticleId AS SecondaryContentId,
                    CAST(COALESCE(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS ActivityUserId,
					CAST(51 AS INT) AS ActivityTypeId,			-- Helpful article vote
					CAST(hr.CreateDateUtc AS DATETIME2(0)) AS ActivityDateUtc,
                    a.RowVersionId
			FROM	dbo.te_Article a
			INNER JOIN dbo.te_Article_HelpfulnessRating hr ON a.ArticleId = hr.ArticleId
			INNER JOIN dbo.te_Article_Collection c ON a.CollectionId = c.CollectionId
			INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
			LEFT OUTER JOIN dbo.cs_Users u ON hr.UserId = u.UserID
			WHERE	hr.IsHelpful = 0
                AND a.IsPublished = 1
                AND a.IsDeleted = 0
                AND c.IsDeleted = 0
                AND a.IsHidden = 0
                AND a.RowVersionId >= @StartRowVersionId  
                AND a.RowVersionId <= @EndRowVersionId

	) Activities
    GROUP BY PrimaryContentId, 
		SecondaryContentId,
		ActivityUserId,
		ActivityTypeId,
		ActivityDateUtc";

        /// <summary>
        /// Always returns exactly two rows, since MAX without GROUP BY yields one row per branch
        /// even over an empty table. The first is the largest RowVersionId in StagingActivities as
        /// text; CONVERT style 1 keeps the 0x prefix, e.g. 0x00000000000007D1. The second is the
        /// latest ActivityDateUtc in style 121, year-month-day then time. It reads the whole
        /// staging table, not only the last populate, and on an empty table both ControlValue
        /// entries are NULL. Rows from date-filtered branches carry a zero RowVersionId, so they
        /// can never lift the row-version maximum above that of the other rows.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'ActivityMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingActivities

            UNION ALL
            
            SELECT  'ActivityMaxLastUpdatedDateUtcControl' AS ControlName, 
                    CONVERT(NVARCHAR(256), MAX(ActivityDateUtc), 121) AS ControlValue
            FROM dbo.StagingActivities";

        /// <summary>
        /// Creates a new SqlDataProvider for each task instance and hands it to the base, so
        /// instances built this way never share a provider object.
        /// </summary>
        public StageActivitiesTask() : base(new SqlDataProvider()) { }

        /// <summary>
        /// Passes the caller's provider to the base unchanged; nothing in this constructor checks
        /// it for null or replaces it.
        /// </summary>
        public StageActivitiesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the staging table name only. The control-value SQL above hard-codes the same
        /// table as dbo.StagingActivities, so renaming the table here without editing that SQL
        /// would make the control values come from a different table than the one being filled.
        /// </summary>
        protected override string DestinationTable => @"StagingActivities";

        /// <summary>
        /// Lists the same five columns the populate query groups on, in a different order. Because
        /// of that GROUP BY, one populate result holds at most one row for any combination of these
        /// values. If a column is added to the GROUP BY but not here, or the reverse, the two
        /// definitions of what makes a staged row unique would no longer agree.
        /// </summary>
        protected override string[] KeyColumns => new[] { "PrimaryContentId", "SecondaryContentId", "ActivityDateUtc", "ActivityUserId", "ActivityTypeId" };

        /// <summary>
        /// Delegates to ReportingETLConfiguration on every read instead of keeping a copy in this
        /// class.
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// Also read from ReportingETLConfiguration on every read. The populate SQL names tables
        /// such as dbo.cs_Users and dbo.te_Forum_Threads, whereas the control-value SQL names only
        /// the staging table.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Builds a new Query on each read. Its name is the inherited Name plus a suffix, so a Name
        /// of StageActivities gives StageActivities-PopulateQuery, and it carries the populate SQL
        /// and a freshly built parameter list. Because Parameters reads Batch.Instance() at that
        /// moment, the window bounds are whatever the batch holds when this property is read, not
        /// when the task was constructed; reading it before the batch control values are set would
        /// bind the earlier values.
        /// </summary>
        protected override Query PopulateQuery => new Query(string.Concat(Name, "-PopulateQuery"), PopulateQuerySql, Parameters);

        /// <summary>
        /// Built like PopulateQuery but without parameters, because its SQL declares and references
        /// none. The different suffix keeps the two query names distinct.
        /// </summary>
        protected override Query GetMaxControlValuesQuery => new Query(string.Concat(Name, "-GetMaxControlValuesQuery"), GetMaxControlValuesQuerySql);

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the four parameters anew on each access from the current Batch.Instance() control
        /// values. The two row-version bounds are sent as 8-byte binary, the same width as the
        /// CAST(0 AS BINARY(8)) placeholder rows. The two dates are sent as SqlDbType.DateTime, so
        /// they carry that type's precision of about three milliseconds rather than DATETIME2. The
        /// SQL compares both pairs inclusively, so a source row whose value equals a start bound is
        /// selected again if an earlier window ended on that same value.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ActivityRowVersionControl},
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
            new SqlParameter("@SourceLastUpdatedUtcDate", SqlDbType.DateTime) {Value = Batch.Instance().ActivityLastUpdatedDateUtcControl},
            new SqlParameter("@SourceMaxLastUpdatedUtcDate", SqlDbType.DateTime) {Value = Batch.Instance().MaxLastUpdatedDateUtcControl},
        };

        #endregion
    }
}
