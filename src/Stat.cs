/*
 * Records one snapshot of an article's figures: views, votes, rating, popularity, posting and
 * update times, and voting breakdowns. Each snapshot is stamped with the UTC time of its
 * construction unless DateTime is set later. Duplicate checks compare a snapshot with the one
 * before it in its article's Stats.Values, so Article must be set for that lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArticleRatings
{
    public class Stat
    {
        Article _Article;
        DateTime _DateTime = DateTime.UtcNow;
        int _Count;
        DateTime? _Posted = null;
        DateTime _Updated = DateTime.MinValue;
        string _Html = string.Empty;
        int _Views;
        int _Votes;
        float _Popularity;
        float _Rating;
        float _WeightedPopularity;
        float _WeightedRating;
        bool _Automatic;

        public Stat(Article article)
        {
            _Article = article;
        }

        public Article Article { get { return _Article; } set { _Article = value; } }
        public DateTime DateTime { get { return _DateTime; } set { _DateTime = value; } }
        public int Count { get { return _Count; } set { _Count = value; } }
        public DateTime? Posted { get { return _Posted; } set { _Posted = value; } }
        public DateTime Updated { get { return _Updated; } set { _Updated = value; } }
        public string Html { get { return _Html; } set { _Html = value; } }
        public int Views { get { return _Views; } set { _Views = value; } }
        public int Votes { get { return _Votes; } set { _Votes = value; } }
        public float Popularity { get { return _Popularity; } set { _Popularity = value; } }
        public float Rating { get { return _Rating; } set { _Rating = value; } }
        public float WeightedPopularity { get { return _WeightedPopularity; } set { _WeightedPopularity = value; } }
        public float WeightedRating { get { return _WeightedRating; } set { _WeightedRating = value; } }
        public Voting.Totals VotingTotals { get; set; }
        public List<Voting> Votings { get; set; }
        public bool Automatic { get { return _Automatic; } set { _Automatic = value; } }
        public string Analysis { get { return Analyser.Analysis(this); } }
        /// <summary>
        /// Returns a new list of the votings flagged neither by the user nor automatically. It is
        /// null when Votings is null, and an empty list when all are excluded.
        /// </summary>
        public List<Voting> VotingsIncluded
        {
            get
            {
                if (Votings == null)
                    return null;
                return new List<Voting>(Votings.Where(v => !v.Excluded));
            }
        }
        /// <summary>
        /// Treats two snapshots as the same reading when Updated, Votes, Rating and Popularity all
        /// match. Views and the snapshot time are not compared, and a null argument is never a
        /// duplicate.
        /// </summary>
        public bool IsDuplicate(Stat o)
        {
            if (o == null)
                return false;
            if (Updated != o.Updated)
                return false;
            if (Votes != o.Votes)
                return false;
            if (Rating != o.Rating)
                return false;
            if (Popularity != o.Popularity)
                return false;
            return true;
        }
        /// <summary>
        /// Walks the article's stats in collection order, remembering the one seen before this one.
        /// The first snapshot has no predecessor and so is never a duplicate.
        /// </summary>
        public bool IsDuplicateOfPrevious
        {
            get
            {
                Stat previous = null;
                foreach (var stat in Article.Stats.Values)
                {
                    if (stat == this)
                        break;
                    else
                        previous = stat;
                }
                return IsDuplicate(previous);
            }
        }

        /// <summary>
        /// Copies the posting date and vote totals from a snapshot read from the article page.
        /// Other figures stay as they were, and a null argument changes nothing.
        /// </summary>
        public void MergeArticlePage(Stat details)
        {
            if (details == null)
                return;
            Posted = details.Posted;
            VotingTotals = details.VotingTotals;
        }
    }
}
