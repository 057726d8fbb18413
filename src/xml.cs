/*
 * Reads and writes a tree of users, their articles, each article's stats and each stat's votings
 * as XML, gzip-compressed unless the path ends in .xml. Reading is a hand-written pull parser:
 * Read finds the Users element, and each nested reader loops over nodes, lets a start tag pick
 * which field the next text fills, hands child lists to the reader one level down and returns on
 * its own end tag. Writing mirrors that nesting in a single pass. Both Create and Write then
 * reload the finished file into an XmlDocument, so output that doesn't parse throws before they
 * return.
 */
namespace ArticleRatings
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// This class reads and writes ARXML Files.
    /// </summary>
    public static class xml
    {
        /// <summary>
        /// Owns the file stream and, when compressing, a GZipStream over it; the implicit
        /// conversion hands callers whichever layer they should use, and Dispose closes both.
        /// </summary>
        class CompressStream : IDisposable
        {
            /// <summary>
            /// Only FileAccess.Read opens for reading; Write or ReadWrite creates or truncates the
            /// file for writing.
            /// </summary>
            public static CompressStream Create(string filepath, FileAccess access)
            {
                return new CompressStream(filepath, access == FileAccess.Read);
            }

            private Stream fs;
            private Stream cs;

            private static bool Compress(string filepath)
            {
                // The choice rests only on the extension: "stats.xml" and "STATS.XML" stay plain,
                // while "stats.arxml" or an extensionless "stats" (whose extension is empty) are
                // gzipped.
                return ! Path.GetExtension(filepath).Equals(".xml", StringComparison.OrdinalIgnoreCase);
            }

            private bool IsCompressed { get; set; }

            private CompressStream(string filepath, bool read)
            {
                try
                {
                    IsCompressed = Compress(filepath);
                    if (read)
                    {
                        fs = File.OpenRead(filepath);
                    }
                    else
                    { 
                        // FileMode.Create truncates an existing file, and FileShare.None keeps
                        // other openers out until Dispose.
                        fs = File.Open(filepath, FileMode.Create, FileAccess.Write, FileShare.None);
                    }

                    if (IsCompressed)
                    {
                        // leaveOpen is true, so disposing the gzip layer writes its trailer into
                        // fs without closing it; Dispose then closes fs itself, and that order
                        // ensures the trailer is flushed before the file closes.
                        cs = new System.IO.Compression.GZipStream(fs, read ? System.IO.Compression.CompressionMode.Decompress : System.IO.Compression.CompressionMode.Compress, true);
                    }
                }
                catch (System.Exception e)
                {
                    // Releases any file already opened before the failure and rethrows wrapped, so
                    // callers see an ApplicationException with the original as its inner
                    // exception.
                    Dispose();
                    throw new ApplicationException("CompressStream.ctor failed", e);
                }
            }

            /// <summary>
            /// Lets a CompressStream be passed straight to XmlTextWriter, XmlTextReader or
            /// XmlDocument.Load.
            /// </summary>
            public static implicit operator Stream (CompressStream s)
            {
                return s.IsCompressed ? s.cs : s.fs;
            }

            /// <summary>
            /// Fields are nulled after disposal, so a second call, or a call from the constructor's
            /// catch on a half-built object, does nothing more.
            /// </summary>
            public void Dispose ()
            {
                if (cs != null)
                    cs.Dispose();
                cs = null;

                if (fs != null)
                    fs.Dispose();
                fs = null;
            }
        }

        /// <summary>
        /// Create a new archive file.
        /// </summary>
        public static void Create(string filepath)
        {
            // The using blocks unwind inner first, so the writer flushes its buffered XML into the
            // stream before the gzip layer and the file are closed.
            using (CompressStream xs = CompressStream.Create(filepath, FileAccess.Write))
            using (XmlTextWriter w = new XmlTextWriter(xs, System.Text.Encoding.UTF8))
            if (w != null)
            {
                w.Formatting = Formatting.Indented;
                w.WriteStartDocument();
                w.WriteStartElement("Users"); // leave this element empty
                w.WriteEndElement();
                w.WriteEndDocument();
            }

            // Reloading the file just written proves it parses; the loaded document is discarded.
            using (CompressStream xs = CompressStream.Create(filepath, FileAccess.Read))
            {
                var xc = new System.Xml.XmlDocument() { PreserveWhitespace = true };
                xc.Load(xs);
            }
        }

        public static Users Read(string filepath)
        {
            // If the file has no Users element, an empty collection is returned.
            Users users = new Users();

            using (CompressStream xs = CompressStream.Create(filepath, FileAccess.Read))
            using (XmlTextReader x = new XmlTextReader(xs) { XmlResolver = null })
            {
                while (x.Read())
                {
                    switch (x.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (x.Name)
                            {
                                case "Users":
                                    // ReadUsers returns with the reader on the closing Users tag,
                                    // so the next Read here moves past it.
                                    ReadUsers(x, users);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            switch (x.Name)
                            {
                                case "Users":
                                    return users;
                            }
                            break;
                    }
                }
            }
            return users;
        }

        #region Users

        /// <summary>
        /// Each scalar child's start tag stores a code in read, the following Text node goes into
        /// the matching field, and any end tag resets read to 0, so text outside a field is
        /// ignored. Elements may come in any order within a User, and an empty element such as
        /// &lt;Name /&gt; produces no Text node, so that field keeps its default.
        /// </summary>
        private static void ReadUsers(XmlTextReader x, Users users)
        {
            // Returning on an empty <Users/> matters, because it has no end tag and the loop would
            // otherwise read on into the parent's nodes.
            if (x.Name != "Users")
                return;

            if (x.IsEmptyElement)
                return;

            // A User start tag sets user, and its end tag adds it, so any field must come inside a
            // User element.
            User user = null;
            int read = 0;

            while (x.Read())
            {
                switch (x.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (x.Name)
                        {
                            case "User":
                                user = new User();
                                // A missing or non-numeric Version attribute throws here.
                                int version = System.Xml.XmlConvert.ToInt32(x.GetAttribute("Version"));
                                break;
                            case "Id":
                                read = 1;
                                break;
                            case "Name":
                                read = 2;
                                break;
                            case "PeriodStart":
                                read = 3;
                                break;
                            case "PeriodMinutes":
                                read = 4;
                                break;
                            case "Articles":
                                // ReadArticles fills this user's Articles and returns on the
                                // Articles end tag, so the User element must start before
                                // Articles.
                                ReadArticles(x, user);
                                break;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (read)
                        {
                            case 1:
                                user.Id = XmlConvert.ToInt32(x.Value);
                                break;
                            case 2:
                                user.Name = x.Value;
                                break;
                            case 3:
                                (user.AutoSettings = user.AutoSettings ?? new Auto.Settings()).PeriodStart = XmlConvert.ToTimeSpan(x.Value);
                                break;
                            case 4:
                                (user.AutoSettings = user.AutoSettings ?? new Auto.Settings()).PeriodMinutes = XmlConvert.ToInt32(x.Value);
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (x.Name)
                        {
                            case "Id":
                            case "Name":
                            case "PeriodStart":
                            case "PeriodMinutes":
                                break;
                            case "User":
                                users.Add(user);
                                break;
                            case "Users":
                                return;
                        }
                        // Every end tag clears read, including the field end tags that only fall
                        // through above.
                        read = 0;
                        break;
                }
            }
        }

        #endregion

        #region Articles

        /// <summary>
        /// Follows the same code-and-text pattern as ReadUsers, one level down: each Article is
        /// created for the given user and added to its Articles on the Article end tag.
        /// </summary>
        private static void ReadArticles(XmlTextReader x, User user)
        {
            if (x.Name != "Articles")
                return;

            if (x.IsEmptyElement)
                return;

            Article article = null;
            int read = 0;

            while (x.Read())
            {
                switch (x.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (x.Name)
                        {
                            case "Article":
                                // Each Article is bound to its owning user when built, and Stats
                                // must come after this start tag because it uses the new article.
                                article = new Article(user);
                                int version = System.Xml.XmlConvert.ToInt32(x.GetAttribute("Version"));
                                break;
                            case "Url":
                                read = 1;
                                break;
                            case "Title":
                                read = 2;
                                break;
                            case "Description":
                                read = 3;
                                break;
                            case "Stats":
                                // ReadStats is handed the article's own Stats collection along
                                // with the article, so each Stat it builds is owned by the article
                                // and added straight to it.
                                ReadStats(x, article.Stats, article);
                                break;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (read)
                        {
                            case 1:
                                article.Url = x.Value;
                                break;
                            case 2:
                                article.Title = x.Value;
                                break;
                            case 3:
                                article.Description = x.Value;
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (x.Name)
                        {
                            case "Url":
                            case "Title":
                            case "Description":
                                break;
                            case "Article":
                                // The article is added only at its end tag, after Url, Title,
                                // Description and Stats have all been read.
                                user.Articles.Add(article);
                                break;
                            case "Articles":
                                return;
                        }
                        read = 0;
                        break;
                }
            }
        }
        #endregion Articles

        #region Stats

        /// <summary>
        /// Reads Stat elements by the same code-and-text pattern, with a byte code per scalar
        /// field; the element order inside a Stat doesn't matter, and fields absent from the file
        /// keep the values a new Stat starts with.
        /// </summary>
        private static void ReadStats(XmlTextReader x, Stats stats, Article article)
        {
            if (x.Name != "Stats")
                return;

            if (x.IsEmptyElement)
                return;

            Stat stat = null;
            byte read = 0;

            while (x.Read())
            {
                switch (x.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (x.Name)
                        {
                            case "Stat":
                                stat = new Stat(article);
                                int version = System.Xml.XmlConvert.ToInt32(x.GetAttribute("Version"));
                                break;
                            case "DateTime":
                                read = 1;
                                break;
                            case "Html":
                                read = 2;
                                break;
                            case "Views":
                                read = 3;
                                break;
                            case "Votes":
                                read = 4;
                                break;
                            case "Popularity":
                                read = 5;
                                break;
                            case "Rating":
                                read = 6;
                                break;
                            case "Updated":
                                read = 7;
                                break;
                            case "WeightedPopularity":
                                read = 8;
                                break;
                            case "WeightedRating":
                                read = 9;
                                break;
                            case "Count":
                                read = 10;
                                break;
                            case "VotingTotals":
                                read = 11;
                                break;
                            case "Posted":
                                read = 12;
                                break;
                            case "Automatic":
                                read = 13;
                                break;
                            case "Votings":
                                // ReadVotings builds its own list and sets stat.Votings only when
                                // it reaches the Votings end tag.
                                ReadVotings(x, stat);
                                break;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (read)
                        {
                            case 1:
                                // Utc mode converts the parsed time to UTC, mirroring the UTC text
                                // the writer produces.
                                stat.DateTime = XmlConvert.ToDateTime(x.Value, XmlDateTimeSerializationMode.Utc);
                                break;
                            case 2:
                                stat.Html = x.Value;
                                break;
                            case 3:
                                stat.Views = XmlConvert.ToInt32(x.Value);
                                break;
                            case 4:
                                stat.Votes = XmlConvert.ToInt32(x.Value);
                                break;
                            case 5:
                                stat.Popularity = XmlConvert.ToSingle(x.Value);
                                break;
                            case 6:
                                stat.Rating = XmlConvert.ToSingle(x.Value);
                                break;
                            case 7:
                                stat.Updated = XmlConvert.ToDateTime(x.Value, XmlDateTimeSerializationMode.Utc);
                                break;
                            case 8:
                                stat.WeightedPopularity = XmlConvert.ToSingle(x.Value);
                                break;
                            case 9:
                                stat.WeightedRating = XmlConvert.ToSingle(x.Value);
                                break;
                            case 10:
                                stat.Count = XmlConvert.ToInt32(x.Value);
                                break;
                            case 11:
                                // The totals are parsed from the text that Voting.Totals.XmlWrite
                                // produced.
                                stat.VotingTotals = new Voting.Totals(x.Value);
                                break;
                            case 12:
                                stat.Posted = XmlConvert.ToDateTime(x.Value, XmlDateTimeSerializationMode.Utc);
                                // A MinValue in the file becomes null; the writer never emits a
                                // null or MinValue Posted, so either one reads back as absent.
                                if (stat.Posted == DateTime.MinValue)
                                {
                                    stat.Posted = null;
                                }
                                break;
                            case 13:
                                stat.Automatic = XmlConvert.ToBoolean(x.Value);
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (x.Name)
                        {
                            case "DateTime":
                            case "Html":
                            case "Views":
                            case "Votes":
                            case "Popularity":
                            case "Rating":
                            case "Updated":
                            case "WeightedPopularity":
                            case "WeightedRating":
                            case "Count":
                            case "VotingTotals":
                            case "Posted":
                            case "Automatic":
                                break;
                            case "Stat":
                                // Each stat is added once its closing tag is reached, after all
                                // its fields and votings are set.
                                stats.Add(stat);
                                break;
                            case "Stats":
                                return;
                        }
                        read = 0;
                        break;
                }
            }
        }
        #endregion Stats

        /// <summary>
        /// Collects Voting entries into a fresh list that is assigned to the stat on the closing
        /// Votings tag; an empty &lt;Votings/&gt; returns before any assignment, so stat.Votings
        /// keeps its prior value.
        /// </summary>
        private static void ReadVotings(XmlTextReader x, Stat stat)
        {
            if (x.Name != "Votings")
                return;

            if (x.IsEmptyElement)
                return;

            List<Voting> votings = new List<Voting>();
            int read = 0;
            bool userExcluded = false;
            bool autoExcluded = false;

            while (x.Read())
            {
                switch (x.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (x.Name)
                        {
                            case "Voting":
                                read = 1;
                                // A flag is set only when its attribute is exactly "1"; a missing
                                // attribute or any other value gives false. Both flags are
                                // captured at the start tag and applied to the Voting built from
                                // the text that follows.
                                userExcluded = x.GetAttribute("UserExcluded") == "1";
                                autoExcluded = x.GetAttribute("AutoExcluded") == "1";
                                break;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (read)
                        {
                            case 1:
                                // A Voting with no text yields no Text node, so nothing is added
                                // for it.
                                Voting voting = new Voting(x.Value);
                                voting.UserExcluded = userExcluded;
                                voting.AutoExcluded = autoExcluded;
                                votings.Add(voting);
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (x.Name)
                        {
                            case "Voting":
                                break;
                            case "Votings":
                                stat.Votings = votings;
                                return;
                        }
                        read = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Write the ARXML to the specified filepath.
        /// </summary>
        public static void Write(string filepath, Users users)
        {
            // Creates the target folder first; a bare file name is taken as in the current folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
            // Writing reuses the same compression choice by extension that reading applies, so a
            // file round-trips only under the same kind of name.
            using (CompressStream xs = CompressStream.Create(filepath, FileAccess.Write))
            using (XmlTextWriter w = new XmlTextWriter(xs, System.Text.Encoding.UTF8))
            if (w != null)
            {
                w.Formatting = Formatting.Indented;
                w.WriteStartDocument();
                w.WriteStartElement("Users");
                // Users, articles and stats are written in their collections' Values order, nested
                // the same way the readers expect them.
                foreach (User user in users.Values)
                {
                    w.WriteStartElement("User");
                    w.WriteAttributeString("Version", "1");
                    w.WriteElementString("Id", XmlConvert.ToString(user.Id));
                    w.WriteElementString("Name", user.Name);
                    // Both settings are emitted together or not at all; the reader rebuilds
                    // AutoSettings from whichever one it sees first.
                    if (user.AutoSettings != null)
                    {
                        // TimeSpan is written as an xs:duration, the form ToTimeSpan parses back.
                        w.WriteElementString("PeriodStart", XmlConvert.ToString(user.AutoSettings.PeriodStart));
                        w.WriteElementString("PeriodMinutes", XmlConvert.ToString(user.AutoSettings.PeriodMinutes));
                    }
                    w.WriteStartElement("Articles");
                    foreach (Article article in user.Articles.Values)
                    {
                        w.WriteStartElement("Article");
                        w.WriteAttributeString("Version", "1");
                        w.WriteElementString("Url", article.Url);
                        w.WriteElementString("Title", article.Title);
                        w.WriteElementString("Description", article.Description);
                        // The element name passed here has to be "Stats", since ReadArticles hands
                        // off only on that name.
                        WriteStats(w, "Stats", article.Stats);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            // Reloading the result into an XmlDocument checks that the written file parses,
            // including decompression when gzipped.
            using (var s = CompressStream.Create(filepath, FileAccess.Read))
            {
                var x = new System.Xml.XmlDocument() { PreserveWhitespace = true };
                x.Load(s);
            }
        }

        /// <summary>
        /// Write the stats as an element with the specified name.
        /// </summary>
        private static void WriteStats(XmlTextWriter x, string name, Stats stats)
        {
            x.WriteStartElement(name);
            foreach (Stat stat in stats.Values)
            {
                x.WriteStartElement("Stat");
                x.WriteAttributeString("Version", "1");
                // Times are written in UTC form, which the reader parses back in UTC mode.
                x.WriteElementString("DateTime", XmlConvert.ToString(stat.DateTime, XmlDateTimeSerializationMode.Utc));
                // Posted is left out when null or MinValue, and the reader turns a MinValue back
                // into null.
                if (stat.Posted != null && stat.Posted != DateTime.MinValue)
                {
                    x.WriteElementString("Posted", XmlConvert.ToString(stat.Posted.Value, XmlDateTimeSerializationMode.Utc));
                }
                x.WriteElementString("Updated", XmlConvert.ToString(stat.Updated, XmlDateTimeSerializationMode.Utc));
                // Empty or null Html is omitted; the reader then leaves Html unset.
                if (!string.IsNullOrEmpty(stat.Html))
                {
                    x.WriteElementString("Html", stat.Html);
                }
                x.WriteElementString("Views", XmlConvert.ToString(stat.Views));
                x.WriteElementString("Votes", XmlConvert.ToString(stat.Votes));
                x.WriteElementString("Popularity", XmlConvert.ToString(stat.Popularity));
                x.WriteElementString("Rating", XmlConvert.ToString(stat.Rating));
                // Zero counts and weights are omitted to keep the file small; on reading, the
                // missing elements leave those fields at whatever a new Stat holds.
                if (stat.Count != 0)
                {
                    x.WriteElementString("Count", XmlConvert.ToString(stat.Count));
                }
                if (stat.WeightedPopularity != 0)
                {
                    x.WriteElementString("WeightedPopularity", XmlConvert.ToString(stat.WeightedPopularity));
                }
                if (stat.WeightedRating != 0)
                {
                    x.WriteElementString("WeightedRating", XmlConvert.ToString(stat.WeightedRating));
                }
                // Automatic is written only when true, as "true", which ToBoolean accepts when
                // reading.
                if (stat.Automatic)
                {
                    x.WriteElementString("Automatic", XmlConvert.ToString(stat.Automatic));
                }
                if (stat.VotingTotals != null)
                {
                    // XmlWrite gives the text that the Voting.Totals string constructor parses
                    // back.
                    x.WriteElementString("VotingTotals", stat.VotingTotals.XmlWrite);
                }
                // A non-null list is always written, even an empty one, which comes out as an
                // element with no children.
                if (stat.Votings != null)
                {
                    x.WriteStartElement("Votings");
                    foreach (Voting voting in stat.Votings)
                    {
                        x.WriteStartElement("Voting");
                        // Exclusion flags appear as "1" only when true, matching the reader's
                        // exact comparison with "1".
                        if (voting.UserExcluded)
                        {
                            x.WriteAttributeString("UserExcluded", "1");
                        }
                        if (voting.AutoExcluded)
                        {
                            x.WriteAttributeString("AutoExcluded", "1");

                        }
                        // WriteValue escapes the voting's text, and the reader gets it back
                        // unescaped as the Text node passed to the Voting constructor.
                        x.WriteValue(voting.XmlWrite);
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }
    }
}
