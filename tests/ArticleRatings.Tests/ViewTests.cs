/*
 * Builds two authors' articles with snapshots on three days and checks each list view: authors,
 * totals per time, totals details, articles and article details. Glob.HideDuplicates is turned off
 * for each test and restored on dispose, so repeated snapshots still show as detail lines.
 */
using System;
using System.Linq;
using Xunit;

namespace ArticleRatings.Tests
{
    public class ViewTests : IDisposable
    {
        static readonly DateTime T1 = new DateTime(2009, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static readonly DateTime T2 = T1.AddDays(1);
        static readonly DateTime T3 = T1.AddDays(2);

        readonly bool _HideDuplicates = Glob.HideDuplicates;

        public ViewTests()
        {
            Glob.HideDuplicates = false;
        }

        public void Dispose()
        {
            Glob.HideDuplicates = _HideDuplicates;
        }

        /// <summary>
        /// Snapshot creates stats with no article, so the article is set here before each stat is
        /// added.
        /// </summary>
        static Article AddArticle(User user, string url, params Stat[] stats)
        {
            var article = new Article(user, url);
            foreach (Stat stat in stats)
            {
                stat.Article = article;
                article.Stats.Add(stat);
            }
            user.Articles.Add(article);
            return article;
        }

        static Stat Snapshot(DateTime dt, int views, int votes, float rating)
        {
            // Every snapshot has Updated = T1, so only views, votes and rating vary.
            return new Stat(null) { DateTime = dt, Views = views, Votes = votes, Rating = rating, Updated = T1 };
        }

        readonly User Ann = new User(1001, "Ann");
        readonly User Bob = new User(1002, "Bob");
        /// <summary>
        /// TwoAuthors sets this field, so it stays null until TwoAuthors is called.
        /// </summary>
        Article Alpha;

        Users TwoAuthors()
        {
            Alpha = AddArticle(Ann, "/KB/a/Alpha.aspx", Snapshot(T1, 10, 1, 5f), Snapshot(T2, 20, 2, 4.5f), Snapshot(T3, 30, 2, 4.5f));
            AddArticle(Ann, "/KB/b/Beta.aspx", Snapshot(T2, 5, 0, 0f), Snapshot(T3, 7, 0, 0f));
            AddArticle(Bob, "/KB/c/Gamma.aspx", Snapshot(T1, 100, 4, 3f));
            var users = new Users();
            users.Add(Ann);
            users.Add(Bob);
            // User -1 has no articles and is expected to be left out of the authors view.
            users.Add(new User(-1, "All Users"));
            return users;
        }

        [Fact]
        public void EachViewHasItsLines()
        {
            Users users = TwoAuthors();

            // Authors: one line per real author, with the totals of its newest snapshots.
            var authors = users.LineExEnumerable.Cast<IUserLineEx>().ToList();
            Assert.Equal(new[] { "Ann", "Bob" }, authors.Select(l => l.LineText));
            Assert.Same(Ann, authors[0].User);
            Assert.Equal(new[] { 2, 1 }, authors.Select(l => l.StatCount));
            // Ann's newest snapshots are Alpha's 30 and Beta's 7, which give 37.
            Assert.Equal(new[] { 37, 100 }, authors.Select(l => l.StatViews));

            // Totals: one line per snapshot time, summing the articles that have a snapshot by then.
            var totals = Ann.Totals(true);
            Assert.Equal(new[] { T1, T2, T3 }, totals.Cast<IDetailLineEx>().Select(l => l.Stat.DateTime));
            Assert.Equal(new[] { 1, 2, 2 }, totals.Select(l => l.StatCount));
            // At T1 only Alpha exists (10); at T2 the total is 20 + 5 = 25, and at T3 it is 30 + 7
            // = 37.
            Assert.Equal(new[] { 10, 25, 37 }, totals.Select(l => l.StatViews));
            Assert.Equal(new[] { 1, 2, 2 }, totals.Select(l => l.StatVotes));
            // The first line counts as changed. After it, the article count goes from 1 to 2 and
            // then stays at 2, and votes go from 1 to 2 and then stay.
            Assert.Equal(new[] { true, true, false }, totals.Select(l => l.StatCountChanged));
            Assert.Equal(new[] { true, true, true }, totals.Select(l => l.StatViewsChanged));
            Assert.Equal(new[] { true, true, false }, totals.Select(l => l.StatVotesChanged));

            // TotalDetails: each article as of a time; one without a snapshot yet is left out.
            Assert.Equal(new[] { 20, 5 }, Ann.Stats(T2).Select(l => l.StatViews));
            // Beta's first snapshot is at T2, so only Alpha is listed at T1.
            Assert.Equal(new[] { "Alpha" }, Ann.Stats(T1).Select(l => l.LineText));

            // Articles: one line per article, with its newest snapshot.
            var articles = Ann.Articles.LineExEnumerable.Cast<IArticleLineEx>().ToList();
            Assert.Equal(new[] { "Alpha", "Beta" }, articles.Select(l => l.LineText));
            Assert.Same(Alpha, articles[0].Article);
            Assert.Equal(new[] { 30, 7 }, articles.Select(l => l.StatViews));

            // ArticleDetails: one line per snapshot, diffed with the one before.
            var details = Alpha.Stats.LineExEnumerable.Cast<IDetailLineEx>().ToList();
            Assert.Equal(new[] { 10, 20, 30 }, details.Select(l => l.StatViews));
            // Alpha's votes run 1, 2, 2 and its ratings 5, 4.5, 4.5, so only the last line is
            // unchanged.
            Assert.Equal(new[] { true, true, false }, details.Select(l => l.StatVotesChanged));
            Assert.Equal(new[] { true, true, false }, details.Select(l => l.StatRatingChanged));
        }
    }
}
