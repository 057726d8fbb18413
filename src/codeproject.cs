/*
 * Builds CodeProject URLs and scrapes two kinds of page with regular expressions.
 * ParseArticlesPage turns a member's article list into a User with one Article and one Stat per
 * entry; ParseArticlePage reads a single article's page into a Stat, including per-score vote
 * counts. Parsing depends on the markup matching the patterns exactly, and a number or date that
 * does not parse throws from the Parse calls.
 */
using System;
using System.Web;

namespace ArticleRatings
{
    public static class CodeProject
    {
        public const string Url = "www.codeproject.com/";
        public const string MemberUrl = "/script/Membership/Profiles.aspx?mid=";
        public const string ArticlesUrl = "/script/Articles/MemberArticles.aspx?amid=";

        /// <summary>
        /// Appends the id to the query string, e.g. 42 ends MemberUrl with mid=42.
        /// </summary>
        public static string MemberRelativeUrl(int id)
        {
            return MemberUrl + id;
        }

        public static string ArticlesRelativeUrl(int id)
        {
            return ArticlesUrl + id;
        }

        public static string FullUrl(string relativeUrl)
        {
            // A relative path starting with a slash is resolved from the host root, replacing any
            // base path; a string that is not a valid relative URI throws from the Uri
            // constructor.
            System.Uri b = new Uri("http://www.codeproject.com/", UriKind.Absolute);
            System.Uri r = new Uri(relativeUrl, UriKind.Relative);
            System.Uri u = new Uri(b, r);
            return u.AbsoluteUri;
        }

        /// <summary>
        /// Captures the member name lazily and the article count; articles? accepts singular and
        /// plural, and one or two spaces may come before found.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ArticlesTitleBar = new System.Text.RegularExpressions.Regex(@"Articles by (?<name>.*?) \((?<count>\d+) articles? {1,2}found\)", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticlesAverage = new System.Text.RegularExpressions.Regex(@"<h4>Average article rating: (?<average>\d\.?\d{0,2})</h4>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Singleline lets the lazy .*? gaps cross line breaks, so each match spans one article's
        /// block from its title link to the first div after Popularity; views and votes may contain
        /// thousands separators.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ArticlesStats = new System.Text.RegularExpressions.Regex(@"<b><a id=""[^""]*"" href=""(?<path>[^""]*)"">(?<title>.*?)</a></b>.*?Last Updated: (?<updated>\d{1,2} \w+ \d{4})&nbsp;.*?Page Views: (?<views>[0-9,]+)&nbsp;.*?Rating: (?<rating>\d\.?\d{0,2})\s*/\s*5 &nbsp;.*?Votes: (?<votes>[0-9,]+)&nbsp;.*?Popularity: (?<popularity>\d+\.\d{0,2}).*?<div style=[^>]*?>(?<description>.*?)</div>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        
        private static readonly System.Text.RegularExpressions.Regex ArticlePosted = new System.Text.RegularExpressions.Regex(@"<tr><td>Posted:</td><td><b>(?<value>.*?)</b></td>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticleUpdated = new System.Text.RegularExpressions.Regex(@"<tr><td>Updated:</td><td><b>(?<value>.*?)</b></td>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticleViews = new System.Text.RegularExpressions.Regex(@"<tr><td>Views:</td><td><b>(?<value>.*?)</b></td>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticleVotes = new System.Text.RegularExpressions.Regex(@"<span[^>]*>(?<value>\d+) votes? for this [aA]rticle\.?</span>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticlePopularity = new System.Text.RegularExpressions.Regex(@"<a[^>]*>Popularity: (?<value>\d+\.\d+)</a>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex ArticleRating = new System.Text.RegularExpressions.Regex(@"<span[^>]*>Rating: <b>(?<value>\d+\.\d+)</b> out of 5</span>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Each match is one score column: the vote count from the alt text and the single-digit
        /// score printed below it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ArticleVoteStats = new System.Text.RegularExpressions.Regex(@"alt=""(?<votes>\d+) votes?,[^>]*><br />(?<vote>\d)</td>", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static User ParseArticlesPage(string html)
        {
            User u = new User();
            DateTime now = DateTime.UtcNow;

            System.Text.RegularExpressions.Match titleBar = ArticlesTitleBar.Match(html);
            // A page on which this check fails yields null instead of a User.
            if (titleBar.Groups.Count <= 1) return null;

            u.Name = HttpUtility.HtmlDecode(titleBar.Groups["name"].Value);
            int count = int.Parse(titleBar.Groups["count"].Value);

            foreach (System.Text.RegularExpressions.Match a in ArticlesStats.Matches(html))
            {
                // The href is HTML-decoded, so entities such as &amp; become plain characters in
                // the stored path.
                Article ua = new Article(u, HttpUtility.HtmlDecode(a.Groups["path"].Value));
                ua.Title = HttpUtility.HtmlDecode(a.Groups["title"].Value);
                ua.Description = HttpUtility.HtmlDecode(a.Groups["description"].Value);

                Stat s = new Stat(ua);
                // Every Stat from one page gets the same UTC timestamp, taken once before the
                // loop.
                s.DateTime = now;
                s.Updated = DateTime.Parse(a.Groups["updated"].Value);
                // Commas are stripped before parsing, e.g. 12,345 becomes 12345.
                s.Views = int.Parse(a.Groups["views"].Value.Replace(",", string.Empty));
                s.Votes = int.Parse(a.Groups["votes"].Value.Replace(",", string.Empty));
                s.Rating = float.Parse(a.Groups["rating"].Value);
                s.Popularity = float.Parse(a.Groups["popularity"].Value);
                ua.Stats.Add(s);

                u.Articles.Add(ua);
            }

            // The title count cross-checks the block pattern: if the bar says 12 but 11 blocks
            // matched, the page is rejected with an exception naming both numbers.
            if (u.Articles.Count != count)
            {
                throw new ApplicationException($"Expected {count} articles,"
                    + $" but got {u.Articles.Count}.");
            }

            return u;
        }

        public static Stat ParseArticlePage(Article article, string html)
        {
            Stat s = new Stat(article);
            s.Posted = DateTime.Parse(ArticlePosted.Match(html).Groups[1].Value);
            System.Text.RegularExpressions.Match u = ArticleUpdated.Match(html);
            // Updated is parsed only when the match has more than the whole-match group; otherwise
            // it copies Posted.
            s.Updated = u.Groups.Count > 1 ? DateTime.Parse(u.Groups[1].Value) : s.Posted.Value;
            s.Views = int.Parse(ArticleViews.Match(html).Groups[1].Value.Replace(",", string.Empty));
            s.Votes = int.Parse(ArticleVotes.Match(html).Groups[1].Value.Replace(",", string.Empty));
            // With zero votes the rating, popularity and vote patterns are not applied, and those
            // fields keep their defaults.
            if (s.Votes > 0)
            {
                s.Rating = float.Parse(ArticleRating.Match(html).Groups[1].Value);
                s.Popularity = float.Parse(ArticlePopularity.Match(html).Groups[1].Value);
                s.VotingTotals = new Voting.Totals();
                foreach (System.Text.RegularExpressions.Match vote in ArticleVoteStats.Matches(html))
                {
                    // Indexed by score: a cell reading 7 votes above score 5 sets entry 5 to 7; a
                    // later cell with the same score overwrites it.
                    s.VotingTotals[int.Parse(vote.Groups["vote"].Value)] = int.Parse(vote.Groups["votes"].Value);
                }
            }
            return s;
        }
    }
}
