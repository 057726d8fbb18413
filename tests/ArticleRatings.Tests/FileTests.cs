/*
 * Round-trips a sample set of users through xml.Write and xml.Read and checks that every field
 * comes back. A ".bob" name is expected to produce gzip output and ".xml" plain text. The schedule
 * test checks that per-user automatic settings survive the same trip. Each test instance works in
 * its own temporary folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ArticleRatings.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder; the folder
        /// is not created here, so the tests rely on xml.Write to create it.
        /// </summary>
        readonly string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            if (Directory.Exists(_Folder))
                Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// The name with &amp; and the description with &lt;to&gt; check that markup characters
        /// survive the XML. User 1002 has no articles, which checks that an empty user reads back.
        /// </summary>
        static Users SampleUsers()
        {
            var user = new User(1001, "Jane & Doe");
            var article = new Article(user, "/KB/cs/Widgets.aspx") { Title = "Widgets", Description = "How <to>" };
            var totals = new Voting.Totals();
            // The totals are indexed by vote value: two votes of 4 and one of 5, which read back
            // as "0:0:0:2:1".
            totals[4] = 2;
            totals[5] = 1;
            article.Stats.Add(new Stat(article)
            {
                DateTime = new DateTime(2009, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Posted = new DateTime(2008, 1, 5, 0, 0, 0, DateTimeKind.Utc),
                Updated = new DateTime(2008, 2, 10, 0, 0, 0, DateTimeKind.Utc),
                Views = 1234, Votes = 3, Rating = 4.5f, Popularity = 2.15f,
                Automatic = true, VotingTotals = totals,
            });
            // Three votings cover the exclusion flags: one user-excluded, one auto-excluded, and a
            // copy of the first with UserExcluded cleared, which is the only one expected in
            // VotingsIncluded.
            var excluded = new Voting() { UserExcluded = true };
            excluded[Status.Gold, 5] = 1;
            var culled = new Voting() { AutoExcluded = true };
            culled[Status.Silver, 4] = 2;
            article.Stats.Add(new Stat(article)
            {
                DateTime = new DateTime(2009, 1, 3, 0, 0, 0, DateTimeKind.Utc),
                Updated = new DateTime(2008, 2, 10, 0, 0, 0, DateTimeKind.Utc),
                Views = 1300, Votes = 3, Rating = 4.5f, Popularity = 2.15f,
                Votings = new List<Voting>() { excluded, culled, new Voting(excluded) { UserExcluded = false } },
            });
            user.Articles.Add(article);
            var users = new Users();
            users.Add(user);
            users.Add(new User(1002, "Empty"));
            return users;
        }

        [Theory]
        [InlineData("ratings.bob", true)]
        [InlineData("ratings.xml", false)]
        public void WriteThenReadGivesTheSameFiguresBack(string name, bool gzipped)
        {
            string path = Path.Combine(_Folder, name);
            xml.Write(path, SampleUsers());

            byte[] bytes = File.ReadAllBytes(path);
            // 0x1f 0x8b are the gzip magic bytes.
            Assert.Equal(gzipped, bytes[0] == 0x1f && bytes[1] == 0x8b);
            // Gzip bytes decoded as UTF-8 will not contain the <Users> tag, so this check
            // separates plain XML from compressed output.
            Assert.Equal(!gzipped, Encoding.UTF8.GetString(bytes).Contains("<Users>"));

            Users users = xml.Read(path);
            Assert.Equal(new[] { 1001, 1002 }, users.Keys);
            Assert.Empty(users[1002].Articles);
            User user = users[1001];
            Assert.Equal("Jane & Doe", user.Name);
            Article article = Assert.Single(user.Articles.Values);
            // Reading must link each article back to the same user object.
            Assert.Same(user, article.User);
            Assert.Equal("/KB/cs/Widgets.aspx", article.Url);
            Assert.Equal("Widgets", article.Title);
            Assert.Equal("How <to>", article.Description);

            Stat[] stats = article.Stats.Values.ToArray();
            Assert.Equal(2, stats.Length);
            // DateTime equality compares ticks only, so these checks hold whatever Kind the values
            // read back with.
            Assert.Equal(new DateTime(2009, 1, 2, 3, 4, 5), stats[0].DateTime);
            Assert.Equal(new DateTime(2008, 1, 5), stats[0].Posted);
            // The second snapshot was written without Posted, so it reads back as null rather than
            // as a default date.
            Assert.Null(stats[1].Posted);
            Assert.Equal(new DateTime(2008, 2, 10), stats[0].Updated);
            Assert.Equal(new[] { 1234, 1300 }, stats.Select(s => s.Views));
            Assert.All(stats, s => Assert.Equal(3, s.Votes));
            Assert.All(stats, s => Assert.Equal(4.5f, s.Rating));
            Assert.All(stats, s => Assert.Equal(2.15f, s.Popularity));
            Assert.Equal(new[] { true, false }, stats.Select(s => s.Automatic));
            Assert.Equal("0:0:0:2:1", stats[0].VotingTotals.ToString());
            Assert.Null(stats[1].VotingTotals);
            Assert.Null(stats[0].Votings);

            List<Voting> votings = stats[1].Votings;
            Assert.Equal(3, votings.Count);
            Assert.Equal(new[] { true, false, false }, votings.Select(v => v.UserExcluded));
            Assert.Equal(new[] { false, true, false }, votings.Select(v => v.AutoExcluded));
            Assert.Equal(1, votings[0][Status.Gold, 5]);
            Assert.Equal(2, votings[1][Status.Silver, 4]);
            Assert.Same(votings[2], Assert.Single(stats[1].VotingsIncluded));
        }

        [Fact]
        public void ScheduleSurvivesWriteAndRead()
        {
            string path = Path.Combine(_Folder, "ratings.bob");
            Users users = SampleUsers();
            users[1001].AutoSettings = new Auto.Settings() { PeriodStart = new TimeSpan(8, 30, 0), PeriodMinutes = 60 };
            xml.Write(path, users);

            users = xml.Read(path);

            Assert.Equal(new TimeSpan(8, 30, 0), users[1001].AutoSettings.PeriodStart);
            Assert.Equal(60, users[1001].AutoSettings.PeriodMinutes);
            // User 1002 never had AutoSettings, so none is created on read.
            Assert.Null(users[1002].AutoSettings);
        }
    }
}
