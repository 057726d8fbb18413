/*
 * Removes redundant stats for all users, for one user's articles, or for a single article, with
 * every path ending in Clean(Article). A stat is dropped when it duplicates the stat after it in
 * Stats order and has neither VotingTotals nor Votings, and the remaining stats replace the old
 * collection.
 */
using System.Collections.Generic;
using System.Linq;

namespace ArticleRatings
{
    static class Cleaner
    {
        public static void Clean(Users users)
        {
            foreach (var user in users.Values)
                Clean(user);
        }

        public static void Clean(User user)
        {
            foreach (var article in user.Articles.Values)
                Clean(article);
        }

        public static void Clean(Article article)
        {
            var stats = new List<Stat>();
            Stat previous = null;

            foreach (var stat in article.Stats.Values.Reverse())
            {
                try
                {
                    // previous is set in the finally block, so after a continue it still becomes
                    // the stat just walked; each stat is compared with the one following it, even
                    // if that one was dropped.
                    if (previous != null)
                        if (stat.IsDuplicate(previous))
                            if (stat.VotingTotals == null && stat.Votings == null)
                                continue;

                    stats.Add(stat);
                }
                finally
                {
                    previous = stat;
                }
            }

            // previous now holds the oldest stat, or null when there are none. It is added back if
            // it was dropped, so the earliest stat is always kept.
            var found = false;
            article.Stats.Clear();
            foreach (var stat in stats)
            {
                article.Stats.Add(stat);
                if (stat == previous) found = true;
            }
            if (!found && previous != null)
                article.Stats.Add(previous);
        }

    }
}
