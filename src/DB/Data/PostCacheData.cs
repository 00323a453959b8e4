/*
 * Caches a post list together with an unread flag and a modification time. SetData replaces all
 * three at once, exactly as the constructor does, keeps a reference to the given list, and raises
 * no change events.
 */
using System.Collections.Generic;

namespace LorraRex.DB.Data
{
    internal class PostCacheData
    {
        public List<PostData> PostList { get; set; }
        public bool HaveUnread { set; get; }
        public long ModifyTime { set; get; }

        public PostCacheData(List<PostData> postList, bool haveUnread, long modifyTime)
        {
            PostList = postList;
            HaveUnread = haveUnread;
            ModifyTime = modifyTime;
        }

        public void SetData(List<PostData> postList, bool haveUnread, long modifyTime)
        {
            PostList = postList;
            HaveUnread = haveUnread;
            ModifyTime = modifyTime;
        }

    }
}
