using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ArticleRatings.Tests
{
    public class DownloadTests
    {
        const string Data = @"
member 1001 Jane & Doe
article /KB/cs/Widgets.aspx
title Widgets <made> easy
description How to make widgets & gadgets
posted 2008-01-05
updated 2008-02-10
views 1234
vote 5 Gold
vote 4 Silver
vote 4 Silver
article /KB/WPF/Grids.aspx
title Grids in WPF
description Laying out a window
posted 2008-03-01
updated 2008-03-01
views 87
";

        [Fact]
        public void GetStatsStoresTheSitesArticlesAndVotesUnderTheAuthor()
        {
            using (new TestSite(Data))
            {
                var user = new User(1001, "1001");
                Downloads.GetStats(user, false);

                Assert.Equal("Jane & Doe", user.Name);
                Assert.Equal(new[] { "Grids", "Widgets" }, user.Articles.Values.Select(a => a.Name));
                Assert.All(user.Articles.Values, a => Assert.Same(user, a.User));

                Article widgets = user.Articles["/KB/cs/Widgets.aspx"];
                Assert.Equal("Widgets <made> easy", widgets.Title);
                Assert.Equal("How to make widgets & gadgets", widgets.Description);
                Stat stat = Assert.Single(widgets.Stats.Values);
                Assert.Equal(1234, stat.Views);
                Assert.Equal(3, stat.Votes);
                Assert.Equal(4.50f, stat.Rating);
                Assert.Equal(2.15f, stat.Popularity);
                Assert.Equal(new DateTime(2008, 2, 10), stat.Updated);
                Assert.Equal(new DateTime(2008, 1, 5), stat.Posted);
                Assert.Equal("0:0:0:2:1", stat.VotingTotals.ToString());
                Assert.False(stat.Automatic);

                Stat grids = Assert.Single(user.Articles["/KB/WPF/Grids.aspx"].Stats.Values);
                Assert.Equal(0, grids.Votes);
                Assert.Equal(0f, grids.Rating);
                Assert.Null(grids.VotingTotals);
            }
        }

        [Fact]
        public void SecondDownloadAddsASnapshotWithTheNewFiguresAndKeepsTheFirst()
        {
            using (var site = new TestSite(Data))
            {
                var user = new User(1001, "1001");
                Downloads.GetStats(user, false);
                File.WriteAllText(site.DataFile, Data.Replace("views 1234", "views 1300") + "vote 1 Bronze\n");
                Downloads.GetStats(user, false);

                Stat[] widgets = user.Articles["/KB/cs/Widgets.aspx"].Stats.Values.ToArray();
                Assert.Equal(2, widgets.Length);
                Assert.Equal(new[] { 1234, 1300 }, widgets.Select(s => s.Views));
                Assert.Equal(new[] { 3, 3 }, widgets.Select(s => s.Votes));

                Stat[] grids = user.Articles["/KB/WPF/Grids.aspx"].Stats.Values.ToArray();
                Assert.Equal(2, grids.Length);
                Assert.Equal(0, grids[0].Votes);
                Assert.Equal(1, grids[1].Votes);
                Assert.Equal(1f, grids[1].Rating);
                Assert.Equal("1:0:0:0:0", grids[1].VotingTotals.ToString());
            }
        }

        [Fact]
        public void ArticleWhosePathChangedIsMatchedByItsFileName()
        {
            using (new TestSite(Data.Replace("/KB/cs/Widgets.aspx", "/KB/dotnet/widgets.aspx")))
            {
                var user = new User(1001, "Jane");
                var stored = new Article(user, "/KB/cs/Widgets.aspx");
                stored.Stats.Add(new Stat(stored) { DateTime = DateTime.UtcNow.AddDays(-1), Votes = 2 });
                user.Articles.Add(stored);

                Downloads.GetStats(user, false);

                Assert.Equal(2, user.Articles.Count);
                Assert.Equal("/KB/dotnet/widgets.aspx", stored.Url);
                Assert.Equal(new[] { 2, 3 }, stored.Stats.Values.Select(s => s.Votes));
                Assert.Same(stored, user.Articles["/KB/dotnet/widgets.aspx"]);
                Assert.True(user.Articles.Remove(stored.Url));
            }
        }

        [Fact]
        public void UnknownMemberFailsAndLeavesTheStoredArticlesAlone()
        {
            using (new TestSite(Data))
            {
                var user = new User(4242, "Kept");
                var stored = new Article(user, "/KB/cs/Old.aspx");
                stored.Stats.Add(new Stat(stored) { Votes = 7 });
                user.Articles.Add(stored);

                Assert.Throws<ApplicationException>(() => Downloads.GetStats(user, false));

                Assert.Equal("Kept", user.Name);
                Assert.Same(stored, Assert.Single(user.Articles.Values));
                Assert.Equal(7, Assert.Single(stored.Stats.Values).Votes);
            }
        }
    }
}
