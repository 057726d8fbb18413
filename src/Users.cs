/*
 * Defines the sorted collections for users and articles, the comparers that order them, and
 * enumerations that wrap each entry as a display line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArticleRatings
{
    public class Users : SortedList<int, User>
    {
        /// <summary>
        /// Keys users by Id; SortedList.Add throws on an Id that is already present.
        /// </summary>
        public void Add(User user)
        {
            base.Add(user.Id, user);
        }
        public IEnumerable<ILineEx> LineExEnumerable
        {
            get
            {
                // Users with an Id of zero or below are left out, and the list is rebuilt on each
                // read.
                return Values
                    .Where(user => user.Id > 0)
                    .Select<User, ILineEx>(user => new UserLineEx(user))
                    .ToList();
            }
        }
    }

    public class ArticleComparer : IComparer<string>
    {
        /// <summary>
        /// Orders by file name without extension first, so "x/Beta.aspx" sorts after "y/Alpha.aspx"
        /// whatever the folders. Equal names fall back to the full string, so different URLs never
        /// compare equal and both stay as separate keys.
        /// </summary>
        public int Compare(string x, string y)
        {
            string nx = System.IO.Path.GetFileNameWithoutExtension(x);
            string ny = System.IO.Path.GetFileNameWithoutExtension(y);
            var comp = String.Compare(nx, ny);
            if (comp != 0)
                return comp;
            else
                return String.Compare(x, y);
        }
    }

    public class Articles : SortedList<string, Article>
    {
        public Articles()
            : base(new ArticleComparer())
        {
        }
        public void Add(Article article)
        {
            base.Add(article.Url, article);
        }
        public IEnumerable<ILineEx> LineExEnumerable
        {
            get
            {
                return Values.Select<Article, ILineEx>(article => new ArticleLineEx(article))
                    .ToList();
            }
        }
    }

    public class StatComparer : IComparer<DateTime>
    {
        public int Compare(DateTime x, DateTime y)
        {
            return DateTime.Compare(x, y);
        }
    }
}
