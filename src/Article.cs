/*
 * Holds one article of a user: its URL, title and description, plus a Stats object created with
 * the article for its download snapshots. The display name and ToString both come from the URL.
 */
using System;
using System.IO;

namespace ArticleRatings
{
    public class Article
    {
        User _User;
        public User User { get { return _User; } set { _User = value; } }

        string _Url = String.Empty;
        string _Title = String.Empty;
        string _Description = String.Empty;
        Stats _Stats = new Stats();

        public Article(User user)
        {
            _User = user;
        }
        public Article(User user, string url)
        {
            _User = user;
            _Url = url;
        }
        public override string ToString()
        {
            return Name;
        }
        public string Url
        {
            get { return _Url; }
            set { _Url = value; }
        }
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public Stats Stats { get { return _Stats; } }
        /// <summary>
        /// Takes the last path segment without its extension, so a Url of "a/b/Intro.aspx" gives
        /// "Intro".
        /// </summary>
        public string Name { get { return Path.GetFileNameWithoutExtension(_Url); } }
    }
}
