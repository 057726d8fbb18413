/*
 * Represents one author and their articles, which are kept sorted by URL, and derives aggregate
 * figures from each article's latest snapshot: summed views and votes, average and vote-weighted
 * ratings, and popularity. Totals replays the whole history by merging all articles' snapshots in
 * date order through CTotals. CTotals keeps one CTotal cursor per article and advances every
 * cursor that sits on the current earliest date. Each merged step becomes a line carrying change
 * flags against the step before and a running sum of each article's latest single included voting.
 * Aggregates are computed on every read, so RaisePropertiesChanged must be called after the data
 * changes for bound views to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace ArticleRatings
{
    public class User : INotifyPropertyChanged
    {
        public User()
        {
        }

        public User(int id, string name)
        {
            _Id = id;
            _Name = name;
        }

        public override string ToString()
        {
            return _Name;
        }

        private int _Id;
        public int Id { get { return _Id; } set { _Id = value; } }

        private string _Name = String.Empty;
        public string Name { get { return _Name; } set { _Name = value; } }

        private Articles _Articles = new Articles();
        public Articles Articles { get { return _Articles; } }

        internal ArticleRatings.Auto.Settings AutoSettings { get; set; }

        public int ArticleCount { get { return _Articles.Count; } }

        /// <summary>
        /// Latest snapshot time over all articles; MinValue when there are no articles or none has
        /// a snapshot.
        /// </summary>
        public DateTime LastDownloaded 
        {
            get 
            {
                if (_Articles.Count == 0)
                    return DateTime.MinValue;
                return _Articles.Values.Max(a => 
                                                {
                                                    var stat = a.Stats.LastStat;
                                                    if (stat == null)
                                                        return DateTime.MinValue;
                                                    return stat.DateTime;
                                                } );
            }
        }

        public DateTime LastUpdated 
        {
            get 
            {
                // Max over nullable dates skips nulls and yields null when there are no articles
                // or no dates, which maps to MinValue below.
                var updated = _Articles.Values.Max(a => a.Stats.LastUpdated);
                if (updated.HasValue)
                    return updated.GetValueOrDefault();
                return DateTime.MinValue;
            }
        }

        public int TotalViews
        {
            get
            {
                // Adds each article's latest view count, counting 0 for an article with no
                // snapshot yet.
                return _Articles.Values.Sum(a => 
                                            {
                                                var stat = a.Stats.LastStat;
                                                if (stat == null)
                                                    return 0;
                                                return stat.Views;
                                            } );
            }
        }

        public int TotalVotes
        {
            get
            {
                return _Articles.Values.Sum(a => 
                                            {
                                                var stat = a.Stats.LastStat;
                                                if (stat == null)
                                                    return 0;
                                                return stat.Votes;
                                            } );
            }
        }

        public float AverageRating
        {
            get 
            {
                // Only articles whose latest rating is above zero count, so unrated articles do
                // not pull the average down; with none left the result is 0.
                var ratedArticles = _Articles.Values.Where(a => a.Stats.LastRating.HasValue && a.Stats.LastRating.GetValueOrDefault() > 0).ToList();
                if (ratedArticles.Count == 0)
                    return 0;
                return ratedArticles.Average(a => a.Stats.LastRating.Value);
            }
        }

        public float AveragePopularity
        {
            get 
            {
                // Unlike AverageRating, this keeps zero popularity. Average over nullable values
                // ignores nulls and gives null when there are no articles, which is returned as 0.
                var popularity = _Articles.Values.Average(a => a.Stats.LastPopularity);
                if (!popularity.HasValue)
                    return 0;
                return popularity.GetValueOrDefault();
            }
        }

        public float WeightedRating
        {
            get 
            {
                return WeightedRatingCore(_Articles.Values.Select(a => a.Stats.LastStat));
            }
        }

        public float WeightedPopularity
        {
            get 
            {
                return WeightedPopularityCore(_Articles.Values.Select(a => a.Stats.LastStat));
            }
        }

        /// <summary>
        /// Vote-weighted mean rating that skips null snapshots and snapshots without votes. For
        /// example, 10 votes at 4.0 and 30 votes at 5.0 give (40 + 150) / 40 = 4.75; no votes at
        /// all gives 0.
        /// </summary>
        float WeightedRatingCore(IEnumerable<Stat> stats)
        {
            var votes = 0;
            var weightedVotes = 0f;
            foreach (var stat in stats)
            {
                if (stat == null)
                    continue;
                if (stat.Votes == 0)
                    continue;
                votes += stat.Votes;
                weightedVotes += stat.Votes * stat.Rating;
            }
            if (votes == 0)
                return 0;
            return weightedVotes / votes;
        }

        /// <summary>
        /// Scales the weighted rating by the base-10 logarithm of all votes, so 40 votes at a
        /// weighted 4.75 give about 1.602 * 4.75 = 7.61. Zero votes returns 0 before the logarithm
        /// is taken. The sequence is enumerated twice, once here and once in WeightedRatingCore.
        /// </summary>
        float WeightedPopularityCore(IEnumerable<Stat> stats)
        {
            var votes = stats.Sum(s => s == null ? 0 : s.Votes);
            if (votes == 0)
                return 0;
            return (float)Math.Log10(votes) * WeightedRatingCore(stats);
        }

        /// <summary>
        /// Builds one line per distinct snapshot time across all articles, oldest first. Each line
        /// aggregates every article's most recent snapshot at or before that time.
        /// </summary>
        public IList<ILineEx> Totals(bool onlyShowLive)
        {
            var totals = new List<ILineEx>();
            var current = new CTotals(_Articles.Values);
            var live = new Dictionary<string, Voting>();
            Stat previous = null;
            StatEx previousEx = null;
            // Ends once every article cursor has run past its last snapshot; with no articles or
            // no snapshots the list is empty.
            while (current.MinDateTime.HasValue)
            {
                var dt = current.MinDateTime.Value;
                // The list is never empty, because at least one cursor sits exactly on dt, so the
                // Max and Average calls below have values. Articles whose first snapshot is later
                // than dt are left out, so Count can grow from step to step.
                var stats = current.Stats(dt);
                var total = new Stat(null);
                total.DateTime = dt;
                total.Count = stats.Count;
                total.Updated = stats.Max(s => s.Updated);
                total.Views = stats.Sum(s => s.Views);
                total.Votes = stats.Sum(s => s.Votes);
                total.VotingTotals = Voting.Totals.Create(stats, onlyShowLive);
                // Rating and Popularity are plain per-article means; the weighted pair below uses
                // vote counts.
                total.Rating = stats.Average(s => s.Rating);
                total.Popularity = stats.Average(s => s.Popularity);
                total.WeightedRating = WeightedRatingCore(stats);
                total.WeightedPopularity = WeightedPopularityCore(stats);
                var totalEx = new StatEx(total, true);
                // The first step has nothing to compare with, so all change flags keep their
                // default.
                if (previous != null)
                {
                    totalEx.StatCountChanged = previous.Count != total.Count;
                    totalEx.StatUpdatedChanged = previous.Updated != total.Updated;
                    totalEx.StatViewsChanged = previous.Views != total.Views;
                    totalEx.StatVotesChanged = previous.Votes != total.Votes;
                    totalEx.StatRatingChanged = previous.Rating != total.Rating;
                    totalEx.StatPopularityChanged = previous.Popularity != total.Popularity;
                    totalEx.StatWeightedRatingChanged = previous.WeightedRating != total.WeightedRating;
                    totalEx.StatWeightedPopularityChanged = previous.WeightedPopularity != total.WeightedPopularity;
                }
                // live maps each article URL to its last single included voting and persists
                // across steps. An article therefore keeps contributing its latest known voting
                // when a later snapshot has none or several.
                foreach (var stat in stats)
                {
                    var votings = stat.VotingsIncluded;
                    if (votings != null)
                        if (votings.Count == 1)
                            live[stat.Article.Url] = votings[0];
                }
                totalEx.StatVoting = new Voting();
                foreach (var voting in live.Values)
                    totalEx.StatVoting.Add(voting);
                // Compares this step's summed voting with the previous step's; the first step
                // passes null.
                totalEx.StatAnalysis = Analyser.Analysis(totalEx.StatVoting, previousEx == null ? null : previousEx.StatVoting);
                var detail = new DetailLineEx(total, totalEx);
                totals.Add(detail);
                // Advances only the cursors whose current snapshot is at dt; the others wait for
                // their own date.
                current.MoveNext(dt);
                previous = total;
                previousEx = totalEx;
            }
            return totals;
        }

        /// <summary>
        /// Cursor over one article's snapshots. Stat(dt) returns the current snapshot if it is not
        /// later than dt, otherwise the last one passed, which is null before the first move. Once
        /// the enumerator is exhausted it keeps returning the last snapshot. For example, with
        /// snapshots at t1 and t3, Stat(t2) gives the t1 snapshot.
        /// </summary>
        class CTotal
        {
            public bool IsOk { get; private set; }
            public Article Article { get; private set; }
            public IEnumerator<Stat> Enumerator { get; private set; }
            public CTotal(Article article)
            {
                IsOk = true;
                Article = article;
                Enumerator = article.Stats.Values.GetEnumerator();
            }
            /// <summary>
            /// Must run before Current is read. IsOk becomes false for an article without
            /// snapshots, which then never contributes to any step.
            /// </summary>
            public void MoveFirst()
            {
                Enumerator.Reset();
                IsOk = Enumerator.MoveNext();
            }
            public void MoveNext(DateTime dt)
            {
                if (!IsOk)
                    return;
                if (Current.DateTime > dt)
                    return;
                _Previous = Current;
                IsOk = Enumerator.MoveNext();
            }
            public Stat Current
            {
                get
                {
                    return Enumerator.Current;
                }
            }
            Stat _Previous;
            public Stat Stat(DateTime dt)
            {
                if (!IsOk)
                    return _Previous;
                var current = Current;
                if (current.DateTime > dt)
                    return _Previous;
                return current;
            }
        }

        /// <summary>
        /// Merges the per-article cursors; the date order relies on each article's Stats.Values
        /// coming out in ascending DateTime order.
        /// </summary>
        class CTotals
        {
            public List<CTotal> Totals { get; private set; }
            public CTotals(IEnumerable<Article> articles)
            {
                Totals = new List<CTotal>(articles.Select(a => new CTotal(a)));
                foreach (var total in Totals)
                    total.MoveFirst();
            }
            public DateTime? MinDateTime
            {
                get 
                {
                    if (!Totals.Any(total => total.IsOk))
                        return null;
                    // Earliest date among cursors that still have a snapshot; null signals the end
                    // of the merge.
                    return Totals.Where(e => e.IsOk).Min(e => e.Current.DateTime);
                }
            }
            public IList<Stat> Stats(DateTime dt)
            {
                var stats = new List<Stat>();
                foreach (var total in Totals)
                {
                    var stat = total.Stat(dt);
                    if (stat != null)
                        stats.Add(stat);
                }
                return stats;
            }
            public void MoveNext(DateTime dt)
            {
                foreach (var e in Totals)
                    e.MoveNext(dt);
            }
        }

        /// <summary>
        /// Current aggregates in Stat form; Count is the number of articles, including those
        /// without snapshots.
        /// </summary>
        public Stat CurrentTotals
        {
            get
            {
                return new Stat(null)
                {
                    Count = ArticleCount,
                    Updated = LastUpdated,
                    Views = TotalViews,
                    Votes = TotalVotes,
                    Rating = AverageRating,
                    Popularity = AveragePopularity,
                    WeightedRating = WeightedRating,
                    WeightedPopularity = WeightedPopularity,
                };
            }
        }

        /// <summary>
        /// Replays the whole history and keeps only the newest line; the result is null when no
        /// article has a snapshot.
        /// </summary>
        public IStatEx StatTotals(bool onlyShowLive)
        {
            var totals = Totals(onlyShowLive);
            if (totals.Count == 0)
                return null;
            return totals[totals.Count - 1];
        }

        /// <summary>
        /// Returns one line per article that has a StatEx for dt; articles returning null are left
        /// out.
        /// </summary>
        public IEnumerable<ILineEx> Stats(DateTime dt)
        {
            var articleLines = new List<ILineEx>();
            foreach (var article in _Articles.Values)
            {
                var statEx = article.Stats.StatEx(dt);
                if (statEx != null)
                    articleLines.Add(new ArticleLineEx(article, statEx));
            }
            return articleLines;
        }

        #region Property changed helper methods.

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds the event arguments and raises PropertyChanged with this user as sender, doing
        /// nothing when no handler is attached.
        /// </summary>
        protected virtual void RaisePropertyChanged(string property)
        {
            var e = new PropertyChangedEventArgs(property);
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        #endregion

        /// <summary>
        /// Announces each computed aggregate by name so bindings re-read it; every name must match
        /// its property name exactly.
        /// </summary>
        public void RaisePropertiesChanged()
        {
            RaisePropertyChanged("ArticleCount");
            RaisePropertyChanged("TotalViews");
            RaisePropertyChanged("TotalVotes");
            RaisePropertyChanged("AverageRating");
            RaisePropertyChanged("AveragePopularity");
            RaisePropertyChanged("LastUpdated");
            RaisePropertyChanged("WeightedRating");
            RaisePropertyChanged("WeightedPopularity");
        }
    }
}
