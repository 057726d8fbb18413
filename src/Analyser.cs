/*
 * Reconstructs, for each recorded stat of an article, which individual votes could have produced
 * its vote count and rating, then narrows those candidate sets by requiring consecutive stats to
 * be consistent with each other. Analyse starts one background thread at a time, which runs
 * FindPossibles and then CullHistory. FindPossibles grows candidate votings stat by stat, using
 * the previous stat's survivors as seeds. CullHistory repeatedly sweeps forward and backward,
 * marking candidates AutoExcluded when no included neighbour candidate links to them. Progress is
 * posted to the SynchronizationContext captured by Analyse, and the static flags _Working and
 * _Cancel coordinate the caller with the worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Threading;

namespace ArticleRatings
{
    static class Analyser
    {
        #region Classes

        /// <summary>
        /// Carries one progress report from the worker to handlers; which count fields are filled
        /// depends on Stage, and Work turns them into a rough size for the current step.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public Article
                Article
            { get; set; }
            public Stage
                Stage
            { get; set; }
            /// <summary>
            /// Number of stats the current pass walks; StatIndex counts from 1 within that pass.
            /// </summary>
            public long
                StatCount
            { get; set; }
            public long
                StatIndex
            { get; set; }
            /// <summary>
            /// Number of seed votings carried in from the previous stat, filled only while finding
            /// possibles.
            /// </summary>
            public long
                Last
            { get; set; }
            /// <summary>
            /// Votes added since the last processed stat; this is the exponent in Work.
            /// </summary>
            public long
                Votes
            { get; set; }
            /// <summary>
            /// Candidate counts of the neighbouring stat and the current stat while culling
            /// history.
            /// </summary>
            public long
                Prev
            { get; set; }
            public long
                This
            { get; set; }
            public long Work
            {
                get
                {
                    switch (this.Stage)
                    {
                        case Stage.FindingPossibles:

                            // Each seed is extended by every added vote, so the estimate is Last ×
                            // 20^Votes; for example, 3 seeds and 2 added votes give 3 × 400 =
                            // 1200.
                            return (long)(this.Last * Math.Pow(VOTE_MAGNITUDE, this.Votes));

                        case Stage.CullingHistory:

                            // Every current candidate is checked against every neighbour
                            // candidate, so 10 and 20 candidates give 200 checks.
                            return this.Prev * this.This;

                        default:

                            throw new InvalidOperationException("Unkown Stage: '" + this.Stage + "'.");
                    }
                }
            }
        }
        
        public class FinishedEventArgs : EventArgs
        {
            public Article 
                Article
            { get; set; }
        }

        /// <summary>
        /// Pairs a seed voting with the candidates found by extending it; after FindPossiblesCore
        /// falls back, a single Data whose Votes is null holds all the matches.
        /// </summary>
        private class Data
        {
            public Voting
                Votes
            { get; set; }
            public List<Voting> 
                Matches = new List<Voting>();
        }

        /// <summary>
        /// Deduplicates votings by Voting.EqualityComparer while keeping the first stored instance,
        /// which is both key and value, so a lookup returns the stored object rather than the
        /// probe.
        /// </summary>
        private class VotingCollection 
        {
            Dictionary<Voting, Voting>
                _Matches = new Dictionary<Voting, Voting>(new Voting.EqualityComparer());
            public ICollection<Voting>
                Matches
            { get { return _Matches.Values; } }

            /// <summary>
            /// Later equal votings are ignored; the first one added wins.
            /// </summary>
            public void Add(Voting voting)
            {
                if (!_Matches.ContainsKey(voting))
                    _Matches.Add(voting, voting);
            }

            /// <summary>
            /// Only a voting not yet present is copied, so the caller's instance itself is never
            /// stored here.
            /// </summary>
            public void AddCopy(Voting voting)
            {
                if (!_Matches.ContainsKey(voting))
                {
                    var copy = voting.CreateCopy();
                    _Matches.Add(copy, copy);
                }
            }

            /// <summary>
            /// An entry ends up AutoExcluded only if every add of an equal voting passed true: the
            /// first add sets the flag, any later add with false clears it, and a later true never
            /// sets it again.
            /// </summary>
            public void Add(Voting voting, bool excluded)
            {
                Voting match = null;
                if (!_Matches.TryGetValue(voting, out match))
                {
                    _Matches.Add(voting, voting);
                    voting.AutoExcluded = excluded;
                }
                else if (!excluded)
                    match.AutoExcluded = false;
            }

            /// <summary>
            /// Reports whether any given voting's AutoExcluded differs from its stored equal; each
            /// voting must already be present, since the dictionary indexer throws
            /// KeyNotFoundException for a missing key.
            /// </summary>
            public bool AutoResetHasChanged(ICollection<Voting> os)
            {
                foreach (var o in os)
                {
                    var match = _Matches[o];
                    if (match.AutoExcluded != o.AutoExcluded)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Per-thread state for the parallel loops: how many candidates this thread enumerated and
        /// the distinct matches it found, read back after the loop through Common.TLS Results.
        /// </summary>
        private class AnalyseCoreTLS
        {
            public int
                Possibles;
            public VotingCollection
                Matches = new VotingCollection();
        }

        #endregion Classes

        #region Events

        /// <summary>
        /// Raised through Post, so handlers run later on the captured context and may lag behind
        /// the worker; the sender is always null.
        /// </summary>
        public static event EventHandler<ProgressEventArgs> 
            Progress;

        /// <summary>
        /// Raised through Send once per run, after cancellation or an exception as well as after
        /// success.
        /// </summary>
        public static event EventHandler<FinishedEventArgs>
            Finished;

        #endregion Events

        #region Properties

        /// <summary>
        /// True from a successful Analyse call until the worker's finally block clears _Working.
        /// </summary>
        public static bool
            Working
        { get { return (_Working != 0); } }

        public static bool
            Cancelling
        { get { return _Cancel; } }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Candidate lists shorter than this are written out one per line in the trace.
        /// </summary>
        const int 
            DISPLAY = 50;

        /// <summary>
        /// Set by Analyse; Cancel uses it only to know whether any run has been started.
        /// </summary>
        private static Thread
            _Thread = null;
        /// <summary>
        /// 0 when idle and 1 while a run is active; Analyse claims it with
        /// Interlocked.CompareExchange, and the worker writes 0 when it ends.
        /// </summary>
        private static int
            _Working = 0;
        /// <summary>
        /// Polled by the worker between stages and inside its loops; each step that sees it returns
        /// early, leaving results partly computed.
        /// </summary>
        private static bool
            _Cancel = false;

        // ui
        private static SynchronizationContext
            _Context = null;

        #endregion Fields

        #region Methods

        public static void Analyse(Article article)
        {
            // Atomically moves _Working from 0 to 1; a call made while a run is active returns
            // without doing anything, so only one worker exists at a time.
            if (Interlocked.CompareExchange(ref _Working, 1, 0) != 0)
                return;

            // ui
            _Context = SynchronizationContext.Current;

            // The flag is cleared only after the run has been claimed, so a Cancel left over from
            // an earlier run does not stop this one.
            _Cancel = false;
            _Thread = new Thread(AnalyseMain);
            // A background thread does not keep the process alive, so the application can exit
            // while analysis is still running.
            _Thread.IsBackground = true;
            _Thread.Priority = ThreadPriority.BelowNormal;
            _Thread.Start(article);
        }

        /// <summary>
        /// Only requests a stop; the worker notices the flag at its next check, and Finished is
        /// still raised afterwards.
        /// </summary>
        public static void Cancel()
        {
            if (_Thread == null)
                return;

            _Cancel = true;
        }

        #region Working Thread

        /// <summary>
        /// Posts asynchronously, so the worker does not wait for handlers; the same args object is
        /// handed over as is.
        /// </summary>
        private static void RaiseProgress(ProgressEventArgs args)
        {
            _Context.Post(
                state => 
                { 
                    if (Progress != null) 
                        Progress(null, args); 
                }, 
                null);
        }

        /// <summary>
        /// Names the two phases reported by Progress and selects how ProgressEventArgs.Work is
        /// computed.
        /// </summary>
        public enum 
        Stage
        {
            FindingPossibles,
            CullingHistory
        }

        private static void RaiseFinished(SynchronizationContext context, Article article)
        {
            // Send waits until handlers have run. This runs after _Working is cleared, so a
            // handler can start a new analysis; the context and article are the ones this run
            // took before, not those a new analysis sets.
            context.Send(
                state => 
                { 
                    if (Finished != null) 
                        Finished(null, new FinishedEventArgs() { Article = article }); 
                }, 
                null);
        }

        private static void AnalyseMain(object oArticle)
        {
            var article = (Article)oArticle;
            var context = _Context;

            try
            {
                AnalyseCore(article);
            }
            finally
            {
                // Cleared before Finished is sent, so Working already reads false inside Finished
                // handlers.
                _Working = 0;
                RaiseFinished(context, article);
            }
        }

        /// <summary>
        /// Yields stats whose vote count or rating differ from the last yielded stat, plus every
        /// stat that carries VotingTotals. Comparison starts from 0 votes and rating 0, so a
        /// leading stat with no votes, zero rating and no totals is skipped; for example, (0
        /// votes), (3, 4.0), (3, 4.0), (5, 4.2) yield only the second and fourth.
        /// </summary>
        private static IEnumerable<Stat> ChangedStats(Article article)
        {
            var previousVotes = 0;
            var previousRating = 0f;
            foreach (var stat in article.Stats.Values)
            {
                if (stat.Votes != previousVotes || stat.Rating != previousRating || stat.VotingTotals != null)
                {
                    yield return stat;
                    previousVotes = stat.Votes;
                    previousRating = stat.Rating;
                }
            }
        }

        /// <summary>
        /// Runs the two phases in order, because culling narrows the Votings that FindPossibles
        /// stores on each stat; a cancel between them skips the rest, including the sound.
        /// </summary>
        private static void AnalyseCore(Article article)
        {
            Trace.WriteLine(Environment.NewLine + "Article: " + article.Name);

            FindPossibles(article);
            if (_Cancel) return;

            CullHistory(article);
            if (_Cancel) return;

            TraceResults(article);

            SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// Builds candidate votings stat by stat: the survivors stored on one stat become seeds for
        /// the next, each extended by the votes added in between and filtered by the new stat's
        /// rating and totals. The first seed is an empty Voting, so the first stat's candidates are
        /// votings of its whole vote count.
        /// </summary>
        private static void FindPossibles(Article article)
        {
            var statsChanged = ChangedStats(article).ToList();
            var datas = new List<Data>();
            datas.Add(new Data() { Votes = new Voting() });
            int statIndex = 0;
            int previousVotes = 0;
            foreach (var stat in statsChanged)
            {
                if (_Cancel) return;

                // Holds the current stat's own rating, which every candidate must match.
                var previousRating = stat.Rating;

                // Difference from the last processed stat; going from 12 to 15 votes means each
                // seed is extended by 3 votes.
                var addedVotes = stat.Votes - previousVotes;

                // SkipWhile keeps the current stat itself, so nextTotals is this stat's own totals
                // when it has them, otherwise those of the first later stat that does, or null.
                var nextStat = article.Stats.Values.SkipWhile(s => s != stat).FirstOrDefault(s => s.VotingTotals != null);
                var nextTotals = nextStat == null ? null : nextStat.VotingTotals;

                RaiseProgress(new ProgressEventArgs()
                {
                    Article =
                        article,
                    Stage =
                        Stage.FindingPossibles,
                    StatCount =
                        statsChanged.Count,
                    StatIndex =
                        ++statIndex,
                    Last =
                        datas.Count,
                    Votes =
                        addedVotes,
                });

                Trace.WriteLine(
                      "\n\n" +
                      "Stat:" +
                      Common.Extensions.ToNormalDisplay(stat.DateTime) +
                      " Votes:" +
                      stat.Votes +
                      " Rating:" +
                      previousRating.ToString("0.00") +
                      " Totals:" +
                      (stat.VotingTotals == null 
                        ? "-:-:-:-:-" 
                        : stat.VotingTotals.ToString()) +
                      " AddedVotes:" +
                      addedVotes +
                      " Permutations:" +
                      Math.Pow(VOTE_MAGNITUDE, addedVotes).ToString("N0") +
                      " Last:" +
                      datas.Count.ToString("N0") +
                      " Work:" +
                      (datas.Count * Math.Pow(VOTE_MAGNITUDE, addedVotes)).ToString("N0")
                );

                // Votings already stored on the stat are reused as seeds without being recomputed;
                // progress is still reported for the stat.
                if (stat.Votings != null)
                {
                    datas = new List<Data>(stat.Votings.Select(v => new Data() { Votes = v }));

                    Trace.WriteLine("Using existing possibles: " + stat.Votings.Count);
                }
                else
                {
                    FindPossiblesCore(datas, addedVotes, previousRating, nextTotals);

                    Trace.WriteLine(
                        "Found possibles: " +
                        datas.Sum(d => d.Matches.Count).ToString("N0")
                    );

                    // Different seeds can reach equal votings, so matches from all seeds are
                    // merged through a VotingCollection that keeps one of each.
                    var possibles = new VotingCollection();
                    foreach (var data in datas)
                        foreach (var voting in data.Matches)
                        {
                            possibles.Add(voting);
                        }

                    if (_Cancel) return;

                    var uniquePossibles = new List<Voting>(possibles.Matches);

                    Trace.WriteLine("Unique possibles: " + uniquePossibles.Count.ToString("N0"));

                    var totalsMatched = uniquePossibles;

                    // Exact totals on the stat must be matched; without them, candidates need only
                    // be able to precede the next recorded totals, and when there are none
                    // PossiblesPreceding keeps them all.
                    if (stat.VotingTotals != null)
                        totalsMatched = PossiblesMatching(stat.VotingTotals, uniquePossibles);
                    else
                        totalsMatched = PossiblesPreceding(article.Stats.NextVotingTotals(stat), uniquePossibles);

                    if (_Cancel) return;

                    Trace.WriteLine("Reduced = " + totalsMatched.Count.ToString("N0"));

                    // Stored on the stat for reuse by the check above and for CullHistory; each
                    // survivor then becomes its own seed for the next stat.
                    stat.Votings = totalsMatched;
                    datas = new List<Data>(totalsMatched.Select(v => new Data() { Votes = v }));
                }

                previousVotes = stat.Votes;

                if (datas.Count < DISPLAY)
                    foreach (var data in datas)
                        Trace.WriteLine("Possible: " + data.Votes);
            }
        }

        /// <summary>
        /// Extends every seed by addedVotes and keeps those matching the rating. If no seed yields
        /// any match, it retries once: one existing vote is removed from each seed in every
        /// possible cell and one more vote is added. For example, a seed with nonzero counts in
        /// three status/value cells gives three reduced seeds, each extended by addedVotes + 1.
        /// </summary>
        private static void FindPossiblesCore(List<Data> datas, int addedVotes, float rating, Voting.Totals nextTotals)
        {
            // try the most common case first (i.e. returning all possible votes)

            AnalyseCore(datas, addedVotes, rating, nextTotals);

            if (datas.Sum(d => d.Matches.Count) > 0)
                return;

            var rebounds = new List<List<Data>>();
            foreach (var data in datas)
            {
                var bounces = new List<Data>();

                foreach (var status in Voting.Statuses)
                    for (int value = 1; value <= 5; value++)
                        if (data.Votes[status, value] != 0)
                        {
                            var now = new Voting(data.Votes);
                            now[status, value] = now[status, value] - 1;
                            bounces.Add(new Data() { Votes = now });
                        }

                // A seed with no votes to remove produces no group.
                if (bounces.Count > 0)
                    rebounds.Add(bounces);
            }

            Trace.WriteLine(
                "\nBacking up one vote. Trying " +
                rebounds.Sum(list => list.Count()) +
                " permutations.\n"
            );

            // All retry matches are pooled into one Data whose Votes stays null; after this point
            // the caller reads only Matches.
            var bounced = new Data();
            foreach (var bounce in rebounds)
            {
                AnalyseCore(bounce, addedVotes + 1, rating, nextTotals);
                foreach (var data in bounce)
                    bounced.Matches.AddRange(data.Matches);
            }

            // datas is the caller's list, so clearing and refilling it is how the result is handed
            // back.
            datas.Clear();
            datas.Add(bounced);
        }
                         
        private static void AnalyseCore(List<Data> datas, int addedVotes, float rating, Voting.Totals nextTotals)
        {
            // With a single seed, parallelism runs over that seed's enumerated votings; with
            // several seeds, it runs over the seeds, and each is enumerated sequentially on one
            // thread.
            if (datas.Count == 1)
            {
                AnalyseCoreMultithread(datas[0], addedVotes, rating, nextTotals);
                if (_Cancel) return;
            }
            else
            {
                // Each thread gets its own AnalyseCoreTLS from tls.Current, so the Possibles
                // counter is not shared; the results are summed afterwards for the trace.
                var tls = new Common.TLS<AnalyseCoreTLS>();
                Parallel.ForEach(
                    datas, 
                    () => tls.Current, 
                    (data, i, state) =>
                    {
                        AnalyseCoreSequential(
                            state.ThreadLocalState,
                            data, addedVotes, rating, nextTotals
                        );
                    }
                );
                if (_Cancel) return;

                Trace.WriteLine(
                    "Work reduced to: " +
                    tls.Results.Sum(x => x.Possibles).ToString("N0")
                );
            }
        }

        /// <summary>
        /// Base raised to the number of added votes in the Work estimate and the Permutations
        /// trace.
        /// </summary>
        const int
            VOTE_MAGNITUDE = 20;

        private static void AnalyseCoreMultithread(Data data, int addedVotes, float rating, Voting.Totals totals)
        {
            // With no added votes, the seed itself is taken as the only match, without a rating
            // check.
            if (addedVotes <= 0)
            {
                Trace.WriteLine("Work reduced to: 1");
                data.Matches.Add(data.Votes);
            }
            else
            {
                var tls = new Common.TLS<AnalyseCoreTLS>();
                Parallel.ForEach(
                    data.Votes.Enumerate(addedVotes, totals, true),
                    () => tls.Current, 
                    (v, i, state) =>
                    {
                        // Returning skips only this candidate; the loop continues, and the caller
                        // checks _Cancel once it ends.
                        if (_Cancel) return;

                        state.ThreadLocalState.Possibles++;

                        if (v.Matches(rating))
                            state.ThreadLocalState.Matches.Add(v);
                    });

                Trace.WriteLine(
                    "Work reduced to: " +
                    tls.Results.Sum(x => x.Possibles).ToString("N0")
                );

                // Per-thread sets are merged through another VotingCollection, so the result holds
                // one of each equal voting across all threads.
                var possibles = new VotingCollection();
                foreach (var result in tls.Results)
                    foreach (var match in result.Matches.Matches)
                    {
                        possibles.Add(match);
                    }

                data.Matches.AddRange(possibles.Matches);
            }
        }

        /// <summary>
        /// Handles one seed on the calling thread: it counts into the given thread's state and
        /// stores copies through AddCopy rather than the enumerated instances, calling Enumerate
        /// with false.
        /// </summary>
        private static void AnalyseCoreSequential(AnalyseCoreTLS tls, Data data, int addedVotes, float rating, Voting.Totals totals)
        {
            // With no added votes, the seed counts as one possible and is kept as is, unchecked
            // against the rating.
            if (addedVotes <= 0)
            {
                tls.Possibles++;
                data.Matches.Add(data.Votes);
            }
            else
            {
                var matches = new VotingCollection();
                foreach(var v in data.Votes.Enumerate(addedVotes, totals, false))
                {
                    if (_Cancel) return;
                    tls.Possibles++;

                    if (v.Matches(rating))
                        matches.AddCopy(v);
                }

                data.Matches.AddRange(matches.Matches);
            }
        }
        #endregion Working Thread

        /// <summary>
        /// Narrows the stored candidate sets until consecutive stats agree. All AutoExcluded flags
        /// are cleared first, then forward and backward passes repeat while either still excludes
        /// something, for at most 100 rounds. Flags are only ever set during the rounds, so each
        /// round can only shrink the included sets.
        /// </summary>
        private static void CullHistory(Article article)
        {
            if (article.Stats.Count == 0)
                return;

            Trace.WriteLine("");
            Trace.WriteLine("");
            Trace.WriteLine("Culling history...");

            foreach (var stat in article.Stats.Values)
                if (stat.Votings != null)
                    foreach (var voting in stat.Votings)
                        voting.AutoExcluded = false;

            bool cull_changes = true;
            // times advances at the end of the body; the loop stops after a round in which neither
            // pass changed anything, or after 100 rounds.
            for (int times = 0; times < 100 && cull_changes; /* NO INCREMENT */)
            {
                cull_changes = false;

                if (_Cancel) return;
                Trace.WriteLine("Forward:");
                if (CullHistoryCore(article, article.Stats.Values, true))
                    cull_changes = true;

                if (_Cancel) return;
                Trace.WriteLine("Backward:");
                if (CullHistoryCore(article, article.Stats.Values, false))
                    cull_changes = true;

                ++times;
            }
        }

        /// <summary>
        /// Walks the stats that have Votings, in Stats order or reversed, and compares each with
        /// the one before it in walking order. A candidate of the current stat is AutoExcluded when
        /// no non-excluded candidate of that neighbour links to it. Returns whether any candidate
        /// was newly excluded.
        /// </summary>
        private static bool CullHistoryCore(Article article, IEnumerable<Stat> stats, bool forwards)
        {
            bool changed = false;

            Stat 
                previous = null;

            var statsChanged = 
                stats
                .Where(s => s.Votings != null)
                .ToList();

            if (!forwards)
                statsChanged.Reverse();

            // Progress is raised only for pairs, so with 4 stats StatIndex runs from 1 to 3 while
            // StatCount is 4.
            int statIndex = 0;
            foreach (var stat in statsChanged)
            {
                if (_Cancel) return false;

                if (previous != null)
                {
                    RaiseProgress(new ProgressEventArgs()
                    {
                        Article =
                            article,
                        Stage =
                            Stage.CullingHistory,
                        StatCount =
                            statsChanged.Count,
                        StatIndex =
                            ++statIndex,
                        Prev =
                            previous.Votings.Count,
                        This =
                            stat.Votings.Count,
                    });

                    // When the neighbouring stat has no possibles, the pair is skipped and this
                    // stat's possibles are kept.
                    if (previous.Votings.Count > 0)
                    {
                        // Counted before and after the parallel loop to report how many candidates
                        // this pair excluded.
                        var included = stat.Votings.Count(v => !v.Excluded);

                        // Candidates are checked independently; changed is only ever set to true,
                        // so concurrent writes from several threads all store the same value.
                        Parallel.ForEach(stat.Votings, (now) =>
                        {
                            if (_Cancel) return;
                            bool is_changed = true;

                            foreach (var prev in previous.Votings)
                            {
                                if (_Cancel) return;
                                // Forward, a neighbour candidate must precede this one; backward,
                                // this one must precede the neighbour candidate. Excluded
                                // neighbour candidates do not count as links.
                                if ((forwards ? prev.Preceeds(now) : now.Preceeds(prev)) && !prev.Excluded)
                                {
                                    is_changed = false;
                                    break;
                                }
                            }

                            // Only a newly set flag counts as a change, so a round that excludes
                            // nothing ends CullHistory.
                            if (is_changed && !now.AutoExcluded)
                            {
                                now.AutoExcluded = true;
                                changed = true;
                            }
                        });
                        if (_Cancel) return false;

                        var now_included = stat.Votings.Count(v => !v.Excluded);
                        var reduced = included - now_included;
                        Trace.WriteLine(
                              "Stat:" +
                              Common.Extensions.ToNormalDisplay(stat.DateTime) +
                              " Reduced:" +
                              stat.Votings.Count +
                              " To:" +
                              stat.Votings.Count(v => !v.Excluded) +
                              (
                                reduced > 0 
                                  ? " EXCLUDED " + reduced
                                  : String.Empty
                              )
                        );
                    }
                }

                previous = stat;
            }

            return changed;
        }

        /// <summary>
        /// Writes the final candidate set of each analysed stat: none, the single voting, or a
        /// count, listing the possibles only when there are fewer than DISPLAY.
        /// </summary>
        private static void TraceResults(Article article)
        {
            Trace.WriteLine("\n\nFinally:");
            foreach (var stat in article.Stats.Values)
                if (stat.Votings != null)
                {
                    if (stat.Votings.Count == 0)
                        Trace.WriteLine(StatString(stat) + "   NO POSSIBLES!");
                    else if (stat.Votings.Count == 1)
                        Trace.WriteLine(StatString(stat) + "   " + stat.Votings[0]);
                    else
                    {
                        Trace.WriteLine(StatString(stat) + "   " + stat.Votings.Count + " possibles.");
                        if (stat.Votings.Count < DISPLAY)
                            foreach (var possible in stat.Votings)
                                Trace.WriteLine("Possible: " + possible);
                    }
                }
        }

        /// <summary>
        /// Walks the article's stats in order up to and including the given stat, replaying the
        /// analysis text as it goes, so each single-candidate stat is described as its change from
        /// the previous single-candidate stat. The text left after the given stat is returned; when
        /// that stat has no included candidates, this is Not analyzed or an earlier stat's text.
        /// </summary>
        public static string Analysis(ArticleRatings.Stat stat)
        {
            var article = stat.Article;
            if (article.Stats.Count == 0)
                return null;

            string analysis = String.Empty;

            Stat previousProperStat = null;
            Voting previousExcluded = null;
            bool break_outer = false;
            foreach (var walked in article.Stats.Values)
            {
                // break_outer is checked at the top of the next pass, so the requested stat itself
                // is still processed.
                if (break_outer)
                    break;

                if (walked == stat)
                    break_outer = true;

                // The check is made on the requested stat, not on the walked one. While no earlier
                // single-voting stat exists, previousProperStat is null.
                if (!stat.IsDuplicate(previousProperStat))
                    analysis = "Not analyzed";

                var possibles = walked.VotingsIncluded;
                if (possibles != null)
                {
                    if (possibles.Count == 0)
                        analysis = "NOT POSSIBLE!";
                    else if (possibles.Count != 1)
                        analysis = possibles.Count + " possibilities";
                    else
                    {
                        var voting = possibles[0];
                        analysis = Analysis(voting, previousExcluded);
                        previousExcluded = voting;
                        previousProperStat = walked;
                    }
                }
            }

            // The stat was not found among its article's stats.
            if (!break_outer)
                return null;

            // An empty diff, which arises when a single voting equals the previous one, is
            // returned as null.
            if (!String.IsNullOrEmpty(analysis))
                return analysis;

            return null;
        }

        /// <summary>
        /// Describes now as the per-cell change from prev, scanning statuses in reverse order and
        /// values from 5 down to 1. Each token is the first letter of the status name plus the
        /// value, prefixed by the delta unless it is 1; 3 votes at value 4 of a status starting
        /// with B, against 1 before, give 2xB4. Only cells nonzero in now are considered, and with
        /// prev null every nonzero count is listed.
        /// </summary>
        public static string Analysis(Voting now, Voting prev)
        {
            string analysis = string.Empty;

            foreach (var status in Voting.Statuses.Reverse())
            {
                for (int value = 5; value > 0; value--)
                {
                    var nowVote = now[status, value];
                    if (nowVote != 0)
                    {
                        var prevVote = 0;
                        int delta = 0;
                        if (prev == null)
                            delta = nowVote;
                        else
                        {
                            prevVote = prev[status, value];
                            delta = nowVote - prevVote;
                        }

                        if (delta != 0)
                        {
                            if (!String.IsNullOrEmpty(analysis))
                                analysis += " ";

                            if (delta != 1)
                                analysis += delta + "x";

                            analysis += status.ToString()[0] + value.ToString();
                        }
                    }
                }
            }

            return analysis;
        }

        /// <summary>
        /// One-line stat summary for the final trace; missing totals print as -:-:-:-:-.
        /// </summary>
        private static string StatString(Stat stat)
        {
            return("Stat:" +
                Common.Extensions.ToNormalDisplay(stat.DateTime) +
                " Votes:" +
                stat.Votes +
                " Rating:" +
                stat.Rating.ToString("0.00") +
                " Totals:" +
                (stat.VotingTotals == null
                  ? "-:-:-:-:-"
                  : stat.VotingTotals.ToString()));
        }

        private static List<Voting> PossiblesMatching(Voting.Totals totals, List<Voting> possibles)
        {
            // Null totals return the input list itself rather than a filtered copy.
            if (totals == null)
                return possibles;

            var matches = new List<Voting>();
            foreach (var possible in possibles)
                if (possible.Matches(totals))
                    matches.Add(possible);
            return matches;
        }

        /// <summary>
        /// Keeps the candidates that can precede the later totals; null totals return the input
        /// list itself.
        /// </summary>
        private static List<Voting> PossiblesPreceding(Voting.Totals totals, List<Voting> possibles)
        {
            if (totals == null)
                return possibles;

            var matches = new List<Voting>();
            foreach (var possible in possibles)
                if (possible.Preceeds(totals))
                    matches.Add(possible);
            return matches;
        }

        #region Nested type: Votes2

        /// <summary>
        /// Enumerates every assignment of statuses to a fixed set of vote values. The constructor
        /// lays out one Vote per counted vote, with values 1 to 5 in ascending order taken from
        /// indexes 1 to 5 of voteTotals, each starting at Platinum.
        /// </summary>
        public class Votes2
        {
            int _VoteCount;
            Vote[] _Votes;

            Votes2(int[] voteTotals)
            {
                _VoteCount = voteTotals.Sum();
                _Votes = new Vote[_VoteCount];

                int index = 0;
                for (int value = 1; value <= 5; value++)
                {
                    for (int i = 0; i < voteTotals[value]; i++)
                    {
                        _Votes[index++] = new Vote(value, Status.Platinum);
                    }
                }
            }

            /// <summary>
            /// The only way to build a Votes2, since the constructor is private.
            /// </summary>
            public static IEnumerable<Votes2> Enumerate(int[] voteTotals)
            {
                var votes = new Votes2(voteTotals);
                return EnumerateRecursive(votes, 0);
            }

            /// <summary>
            /// Recurses one vote per level, stepping its Status downward by integer value from
            /// Bronze to Platinum, so n votes over k statuses yield k^n results. The same Votes2
            /// instance is yielded each time with statuses changed in place, so a consumer must
            /// read or copy it before advancing.
            /// </summary>
            private static IEnumerable<Votes2> EnumerateRecursive(Votes2 votes, int i)
            {
                var more = i + 1 < votes._VoteCount;
                var vote = votes._Votes[i];
                for (int status = (int)Status.Bronze; status >= (int)Status.Platinum; status--)
                {
                    vote.Status = (Status)status;
                    if (more)
                        foreach (var v in EnumerateRecursive(votes, i + 1))
                            yield return v;
                    else
                        yield return votes;
                }
            }

            public override string ToString()
            {
                string text = "Votes2:";
                foreach (var vote in _Votes)
                {
                    text += (" " + vote);
                }
                return text;
            }

            private class Vote
            {
                public int 
                    Value
                { get; set; }
                public Status
                    Status
                { get; set; }

                public Vote(int value, Status status)
                {
                    this.Value = value;
                    this.Status = status;
                }

                public override string ToString()
                {
                    return this.Status.ToString() + Value;
                }
            }
        }

        #endregion

        #region Nested type: Data2

        /// <summary>
        /// Same shape as Data: a seed voting and the votings found from it.
        /// </summary>
        private class Data2
        {
            public Voting
                Votes
            { get; set; }
            public List<Voting>
                Matches = new List<Voting>();
        }

        #endregion

        #endregion Methods

    }
}
