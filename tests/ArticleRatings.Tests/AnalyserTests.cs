using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace ArticleRatings.Tests
{
    public class AnalyserTests
    {
        [Fact]
        public void AnalyseFindsTheVotesBehindEachRatingChange()
        {
            var article = new Article(new User(1001, "Ann"), "/KB/a/Alpha.aspx");
            var dt = new DateTime(2009, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var totals = new Voting.Totals();
            totals[1] = 2;
            totals[5] = 1;
            // One vote of 5, then two of 1: only a Platinum 5 and two Bronze 1s give 4.20.
            var first = new Stat(article) { DateTime = dt, Votes = 1, Rating = 5f };
            var second = new Stat(article) { DateTime = dt.AddHours(1), Votes = 3, Rating = 4.2f, VotingTotals = totals };
            article.Stats.Add(first);
            article.Stats.Add(second);

            var finished = new ManualResetEventSlim();
            EventHandler<Analyser.FinishedEventArgs> onFinished = (s, e) => finished.Set();
            Analyser.Finished += onFinished;
            SynchronizationContext context = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                Analyser.Analyse(article);
                Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
                Analyser.Finished -= onFinished;
            }

            Assert.Equal(4, first.Votings.Count);
            Voting platinum = Assert.Single(first.VotingsIncluded);
            Assert.Equal(1, platinum[Status.Platinum, 5]);
            Assert.Single(second.Votings);
            Assert.Equal("P5", first.Analysis);
            Assert.Equal("2xB1", second.Analysis);

            platinum.UserExcluded = true;

            Assert.Empty(first.VotingsIncluded);
            Assert.Equal("NOT POSSIBLE!", first.Analysis);
            Assert.Equal("P5 2xB1", second.Analysis);
        }
    }
}
