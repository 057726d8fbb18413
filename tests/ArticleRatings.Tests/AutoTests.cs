using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ArticleRatings.Tests
{
    public class AutoTests
    {
        const string Site = @"
member 1001 Scheduled
article /KB/cs/One.aspx
posted 2008-01-05
updated 2008-01-05
views 10
vote 5 Gold
member 1002 Unscheduled
article /KB/cs/Two.aspx
posted 2008-01-05
updated 2008-01-05
views 20
member 1003 Off
article /KB/cs/Three.aspx
posted 2008-01-05
updated 2008-01-05
views 30
";

        const string File = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Users>
  <User Version=""1""><Id>1001</Id><Name>Scheduled</Name><PeriodStart>PT0S</PeriodStart><PeriodMinutes>1</PeriodMinutes><Articles /></User>
  <User Version=""1""><Id>1002</Id><Name>Unscheduled</Name><Articles /></User>
  <User Version=""1""><Id>1003</Id><Name>Off</Name><PeriodStart>PT0S</PeriodStart><PeriodMinutes>0</PeriodMinutes><Articles /></User>
</Users>";

        [Fact]
        public void OnlyTheAuthorWithAScheduleIsDownloadedAutomatically()
        {
            string path = Path.GetTempFileName() + ".xml";
            System.IO.File.WriteAllText(path, File);
            using (new TestSite(Site))
            {
                Users users = xml.Read(path);
                try
                {
                    Auto.Controller.Init(users);
                    Article article = null;
                    var watch = Stopwatch.StartNew();
                    while (watch.Elapsed.TotalSeconds < 30 && (article == null || article.Stats.LastStat.VotingTotals == null))
                    {
                        Thread.Sleep(100);
                        article = users[1001].Articles.Values.FirstOrDefault();
                    }
                    Thread.Sleep(1500); // time for the other two to be downloaded, were they due

                    Assert.NotNull(article);
                    Assert.True(Assert.Single(article.Stats.Values).Automatic);
                    Assert.Empty(users[1002].Articles);
                    Assert.Empty(users[1003].Articles);
                }
                finally
                {
                    Auto.Controller.Init(null);
                    System.IO.File.Delete(path);
                }
            }
        }
    }
}
