using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Media;

namespace ArticleRatings
{
  static class Downloads
  {
    public static void GetStats(User user, bool automatic)
    {
      var CPPage = FetchArticlesPage(user.Id);
      var now = ParseArticlesPage(CPPage);

      // Update article stats, and record that they were fetched automatically
      foreach (Article article in now.Articles.Values)
        foreach (Stat stat in article.Stats.Values)
          stat.Automatic = automatic;

      user.Name = now.Name;
      MatchArticles(user, now);
      // This runs after matching, so merged totals land on the stored articles, including newly
      // added ones.
      FetchArticlePages(user);
    }

    static string FetchArticlesPage(int userId)
    {
      return FetchPage(CodeProject.FullUrl(CodeProject.ArticlesRelativeUrl(userId)));
    }

    static void FetchArticlePages(User user)
    {
      foreach (Article article in user.Articles.Values)
      {
        var prev = article.Stats.LastStat;
        // Skip the page fetch when the latest stat repeats the previous one and an earlier stat
        // with the same vote count already holds voting totals. A new fetch would give the same
        // totals.
        if (prev.IsDuplicateOfPrevious && article.Stats.Values.Any(s => s.Votes == prev.Votes && s.VotingTotals != null))
          continue;

        // Failures on a single article page are swallowed so the remaining articles still update.
        // Failures on the list page propagate.
        try
        {
          var url = CodeProject.FullUrl(article.Url);
          var html = FetchPage(url);
          var now = ParseArticlePage(article, html);
          article.Stats.MergeArticlePage(now);
        }
        catch
        {
          // Don't worry about not being able to fetch the page
        }
      }
    }

    static User ParseArticlesPage(string html)
    {
      User user = null;
      try
      {
        user = CodeProject.ParseArticlesPage(html);
      }
      catch (Exception x)
      {
        throw new ApplicationException("Failed to parse stats", x);
      }
      if (user == null)
      {
        throw new ApplicationException("Failed to parse stats");
      }
      return user;
    }

    static Stat ParseArticlePage(Article article, string html)
    {
      Stat stat = null;
      try
      {
        stat = CodeProject.ParseArticlePage(article, html);
      }
      catch (Exception x)
      {
        throw new ApplicationException("Failed to parse article", x);
      }
      if (stat == null)
      {
        throw new ApplicationException("Failed to parse article");
      }
      return stat;
    }
    
    static void MatchArticles(User user, User now)
    {
      // Project Admin "Update project URL" means the URL could change.
      var matched = new List<string>();   // URLs, after we've tried to match them

      foreach (Article article in now.Articles.Values)  // Articles as currently fetched, with stats
      {
        var old = FuzzyMatchArticle(user, article, matched);

        if (old == null)  // New article
        {
          article.User = user;
          user.Articles.Add(article);
          matched.Add(article.Url);
        }
        else  // Adding to existing article
        {
          // The URL is replaced before it is recorded in matched. Later exclusion checks compare
          // against the stored article's current URL. Articles is keyed by URL, so the article is
          // re-keyed under the new one.
          user.Articles.Remove(old.Url);
          old.Url = article.Url;
          user.Articles.Add(old);
          old.Title = article.Title;
          old.Description = article.Description;
          // AscAssists could change as well (when someone else is added),
          // but that doesn't seem important enough to track.

          var stat = article.Stats.Values[0];   // There's only 1.
          stat.Article = old;
          old.Stats.Add(stat);
          matched.Add(old.Url);
        }
      }
    }

    static Article FuzzyMatchArticle(User user, Article now, List<string> matched)
    {
      Article article = null;
      if (user.Articles.TryGetValue(now.Url, out article))
        return article;

      // The URL may have changed; the general rule is to match on the filename, in a case-insensitive way.
      string filename = System.IO.Path.GetFileNameWithoutExtension(now.Url);
      var matches = new List<Article>();
      foreach (var oldArticle in user.Articles.Values)
      {
        string oldFilename = System.IO.Path.GetFileNameWithoutExtension(oldArticle.Url);
        // Stored articles already claimed in this run are excluded, so two fetched URLs never
        // attach to the same stored article.
        if (String.Compare(oldFilename, filename, true) == 0 && !matched.Contains(oldArticle.Url))
          matches.Add(oldArticle); // Hopefully there's at most one of these.
      }

      if (matches.Count == 0)
        return null;

      if (matches.Count == 1)
        return matches[0];

      // More than one candidate throws, and this aborts the whole GetStats run rather than
      // guessing a match.
      throw new ApplicationException($"Found {matches.Count} articles matching '{now.Url}'.");
    }

    static string FetchPage(string url)
    {
      bool failed = false;
      try
      {
        var request = WebRequest.Create(url);
        SetProxy(request);
        using (var response = request.GetResponse())
        using (var responseStream = response.GetResponseStream())
        using (var reader = new StreamReader(responseStream))
          return reader.ReadToEnd();
      }
      catch (Exception x)
      {
        // This is set before rethrowing so the finally block plays the failure sound. That block
        // runs on both success and failure.
        failed = true;
        throw new ApplicationException("FetchPage( \"" + url + "\" ) failed.", x);
      }
      finally
      {
        if (Glob.PlaySounds.Bool)
        {
          if (failed)
            SystemSounds.Hand.Play();
          else
            SystemSounds.Exclamation.Play();
        }
      }
    }

    static void SetProxy(WebRequest request)
    {
      var proxyAddress = Glob.ProxyAddress.String;
      // With no address configured, the request's default proxy is left in place.
      if (String.IsNullOrEmpty(proxyAddress))
        return;

      var proxy = new WebProxy(proxyAddress);

      var proxyUserName = Glob.ProxyUsername.String;
      var proxyPassword = Glob.ProxyPassword;
      if (!String.IsNullOrEmpty(proxyUserName))
        proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);

      request.Proxy = proxy;
    }
  }
}
