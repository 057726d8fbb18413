/*
 * Builds one article from a compact string of snapshots and checks two ways of dropping repeats:
 * hiding them in the detail view through Glob.HideDuplicates, and removing them with
 * Cleaner.Clean. The same eight snapshots give different results, because hiding keeps the first
 * of a run and cleaning keeps the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ArticleRatings.Tests
{
    public class DuplicateTests
    {
        /// <summary>
        /// One snapshot a word, a minute apart: its votes, then T when it has vote totals or V when
        /// it has votings. Snapshots with the same votes repeat one another.
        /// </summary>
        static Article Snapshots(string words)
        {
            var user = new User(1001, "Ann");
            var article = new Article(user, "/KB/a/Alpha.aspx");
            DateTime dt = Start;
            foreach (string word in words.Split(' '))
            {
                // Only the first character is parsed, so each word holds a single-digit vote
                // count; "1T" gives 1 vote with totals.
                var stat = new Stat(article) { DateTime = dt, Votes = int.Parse(word.Substring(0, 1)) };
                if (word.Contains("T")) stat.VotingTotals = new Voting.Totals();
                if (word.Contains("V")) stat.Votings = new List<Voting>();
                article.Stats.Add(stat);
                dt = dt.AddMinutes(1);
            }
            user.Articles.Add(article);
            return article;
        }

        static readonly DateTime Start = new DateTime(2009, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        const string Runs = "1 1 1T 1V 1 2 2 2";

        static int[] Indexes(IEnumerable<Stat> kept)
        {
            // Snapshots are a minute apart, so the minute offset from Start is the snapshot's
            // position in the run string.
            return kept.Select(s => (int)(s.DateTime - Start).TotalMinutes).ToArray();
        }

        [Fact]
        public void HideDuplicatesLeavesOutRepeatsButKeepsFirstNewestAndThoseWithVotes()
        {
            // Glob.HideDuplicates is shared static state, so finally puts it back even when an
            // assertion throws.
            bool hideDuplicates = Glob.HideDuplicates;
            try
            {
                Article article = Snapshots(Runs);

                Glob.HideDuplicates = true;
                var shown = article.Stats.LineExEnumerable.Cast<IDetailLineEx>().Select(l => l.Stat);
                // The votes run 1,1,1T,1V,1,2,2,2. Indexes 1, 4 and 6 are hidden as repeats, 2 and
                // 3 stay for their totals and votings, 0 and 5 start a run, and 7 is the newest.
                Assert.Equal(new[] { 0, 2, 3, 5, 7 }, Indexes(shown));

                Glob.HideDuplicates = false;
                shown = article.Stats.LineExEnumerable.Cast<IDetailLineEx>().Select(l => l.Stat);
                Assert.Equal(Enumerable.Range(0, 8), Indexes(shown));
            }
            finally
            {
                Glob.HideDuplicates = hideDuplicates;
            }
        }

        [Fact]
        public void CleanKeepsTheNewestOfEachRunTheOldestAndThoseWithVotes()
        {
            Article article = Snapshots(Runs);
            var empty = new Article(article.User, "/KB/a/Empty.aspx");
            article.User.Articles.Add(empty);
            var users = new Users();
            users.Add(article.User);

            Cleaner.Clean(users);

            // Cleaning drops 1, 5 and 6. Index 4 ends the run of 1s and 7 ends the run of 2s, 0 is
            // the oldest, and 2 and 3 carry votes.
            Assert.Equal(new[] { 0, 2, 3, 4, 7 }, Indexes(article.Stats.Values));
            Assert.Empty(empty.Stats);
        }
    }
}
