// Stand-in of the NoticeBoard add-on: only the members CyriDex's patches name, written from those patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace NoticeBoard.Database
{
    // The notices, kept in memory instead of a database file.
    public class SQLiteHandler
    {
        readonly List<(string text, long expiresMs)> rows = new List<(string, long)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMessage(string text, long expiresMs) => rows.Add((text, expiresMs));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> TakeExpiredMessages(long nowMs)
        {
            var expired = new List<string>();
            for (int i = rows.Count - 1; i >= 0; i--)
                if (rows[i].expiresMs <= nowMs) { expired.Add(rows[i].text); rows.RemoveAt(i); }
            return expired;
        }

        public int CountMessages() => rows.Count;
    }
}

namespace NoticeBoard.BlockType
{
    using NoticeBoard.Database;

    // Each tick asks the database for expired notices and redraws its papers.
    public class NoticeBoardBlockEntity : BlockEntity
    {
        public SQLiteHandler db;
        public int papers;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPerformAction(float dt)
        {
            ExpireAgedNotices();
            RefreshPaperVisuals();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExpireAgedNotices() => db.TakeExpiredMessages(Api.World.ElapsedMilliseconds);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshPaperVisuals() => papers = db.CountMessages();
    }
}
