/*
 * Models a vote breakdown as 21 counters. Slot status * 5 + vote holds how many votes of value 1
 * to 5 members of a given Status cast; the status indexer never reaches slot 0. From these counts
 * it derives a status-weighted rating and a popularity, compares breakdowns with each other and
 * with per-value Totals, and writes both to colon-separated text. It also enumerates ways to
 * spread votes over the slots, and VotingConverter shows single counters in WPF bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArticleRatings
{
    public class VotingConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Accepts either an IStatEx, using its StatVoting, or a Voting, with a parameter string
        /// holding a raw slot index. It returns "-" for an empty slot, the count with group
        /// separators otherwise, and null for any input it cannot use.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;
            if (targetType != typeof(string))
                return null;
            if (parameter == null)
                return null;
            Voting vote = null;
            var statEx = value as IStatEx;
            if (statEx != null)
                vote = statEx.StatVoting;
            else
            {
                var voting = value as Voting;
                if (voting != null)
                    vote = voting;
            }
            if (vote == null)
                return null;
            var s = parameter as string;
            if (s == null)
                return null;
            int index = 0;
            if (!Int32.TryParse(s, out index))
                return null;
            var votes = vote[index];
            if (votes == 0)
                return "-";
            return votes.ToString("N0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class Voting
    {
        static EqualityComparer _EqualityComparer = new EqualityComparer();
        /// <summary>
        /// Tests equality by vote counts only; the exclusion flags are ignored by both Equals and
        /// GetHashCode.
        /// </summary>
        public class EqualityComparer : IEqualityComparer<Voting>
        {
            public bool Equals(Voting x, Voting y)
            {
                return x.IsSameAs(y);
            }

            public int GetHashCode(Voting o)
            {
                return o.GetHashCode();
            }
        }

        static int _Length = new Voting()._Votes.Length;

        /// <summary>
        /// Shifts each count by its slot so equal arrays give equal codes; for example, a count of
        /// 2 in slot 1 and 1 in slot 3 give 4 + 8 = 12.
        /// </summary>
        public override int GetHashCode()
        {
            int code = 0;
            for (int n = 0; n < _Length; n++)
                code += _Votes[n] << n;
            return code;
        }

        public static Status[] Statuses = null;
        static int[] Weights = null;
        /// <summary>
        /// Caches every Status value with its weight; Weight throws for any value it does not know,
        /// which would fail the type's initialization.
        /// </summary>
        static Voting()
        {
            Statuses = (Status[])Enum.GetValues(typeof(Status));
            Weights = new int[Statuses.Length];
            for (int n = 0; n < Statuses.Length; n++)
                Weights[n] = Weight(Statuses[n]);
        }

        public static int Weight(Status status)
        {
            switch (status)
            {
                case Status.Bronze: return 1;
                case Status.Silver: return 2;
                case Status.Gold: return 4;
                case Status.Platinum: return 8;
                default: throw new ApplicationException("Unknown status: '" + status + "'.");
            }
        }

        int[] _Votes = new int[21];

        public int this[int index]
        {
            get { return _Votes[index]; }
            set { _Votes[index] = value; }
        }
        public int this[Status status, int vote]
        {
            // Status value 0 uses slots 1 to 5, status 1 uses slots 6 to 10, and so on; vote must
            // be 1 to 5 to stay within its status's range.
            get { return _Votes[((int)status) * 5 + vote]; }
            set { _Votes[((int)status) * 5 + vote] = value; }
        }

        bool _UserExcluded;
        public bool UserExcluded { get { return _UserExcluded; } set { _UserExcluded = value; } }
        bool _AutoExcluded;
        public bool AutoExcluded { get { return _AutoExcluded; } set { _AutoExcluded = value; } }
        public bool Excluded { get { return _UserExcluded || _AutoExcluded; } }
        public Voting()
        {
        }
        public Voting(Voting o)
        {
            for (int i = 0; i < _Votes.Length; i++)
                _Votes[i] = o._Votes[i];
            UserExcluded = o.UserExcluded;
            AutoExcluded = o.AutoExcluded;
        }
        public Voting CreateCopy() { return new Voting(this); }

        public string XmlWrite
        {
            get
            {
                StringBuilder s = new StringBuilder();
                foreach (var vote in _Votes)
                {
                    s.Append(vote);
                    s.Append(':');
                }
                return s.ToString(0, s.Length - 1);
            }
        }

        /// <summary>
        /// Fills slots in order from the colon-separated counts. Fewer parts leave the remaining
        /// slots at 0, more than 21 parts throw, and the exclusion flags are not read.
        /// </summary>
        public Voting(string xml)
        {
            var parts = xml.Split(':');
            for (int n = 0; n < parts.Length; n++)
                _Votes[n] = int.Parse(parts[n]);
        }

        public bool IsSameAs(Voting votes)
        {
            for (int vote = 0; vote < _Length; vote++)
                if (_Votes[vote] != votes[vote])
                    return false;
            return true;
        }

        /// <summary>
        /// Moves one vote from slot index to the slot below; from slot 1 the vote is removed, since
        /// slot 0 belongs to no status.
        /// </summary>
        void MoveDown(int index)
        {
            _Votes[index]--;
            index--;
            if (index > 0)
                _Votes[index]++;
        }

        void Restore(int index)
        {
            _Votes[index]++;
        }

        /// <summary>
        /// Weights each vote value by its count times the status weight. For example, 2 Bronze
        /// votes of 5 and 1 Gold vote of 3 give (2*5 + 4*3) / (2 + 4) = 22 / 6, about 3.67. With no
        /// votes the division is 0 / 0 and yields NaN.
        /// </summary>
        public float Rating
        {
            get
            {
                int weighedTotal = 0;
                int totalWeight = 0;
                foreach (var status in Statuses)
                {
                    for (int vote = 1; vote <= 5; vote++)
                    {
                        var votes = this[status, vote];
                        if (votes == 0)
                            continue;
                        var weight = Weights[(int)status] * votes;
                        weighedTotal += weight * vote;
                        totalWeight += weight;
                    }
                }
                return (float)weighedTotal / totalWeight;
            }
        }

        public int Votes { get { return _Votes.Sum(); } }
        public float Popularity { get { float rating = Rating; return (float)(rating * Math.Log10(Votes)); } }

        /// <summary>
        /// True when the computed rating is within about 0.005 of the given one, so a computed
        /// 4.6667 matches a displayed 4.67.
        /// </summary>
        public bool Matches(float rating)
        {
            float delta = Math.Abs(rating - Rating);
            return delta < 0.005001;
        }

        /// <summary>
        /// Per-value vote counts for an article; indices 1 to 5 hold the count for each vote value,
        /// and Matches and Preceeds read only those.
        /// </summary>
        public class Totals
        {
            const int LENGTH = 6;
            int[] _Votes = new int[LENGTH];
            public int this[int vote]
            {
                get { return _Votes[vote]; }
                set { _Votes[vote] = value; }
            }
            public Totals()
            {
            }

            public string XmlWrite
            {
                get
                {
                    StringBuilder s = new StringBuilder();
                    foreach (var vote in _Votes)
                    {
                        s.Append(vote);
                        s.Append(':');
                    }
                    return s.ToString(0, s.Length - 1);
                }
            }
            /// <summary>
            /// Sums, for each stat, the totals its article recorded for that stat's vote count.
            /// effective records whether any stat carried its own VotingTotals. When none did and
            /// onlyShowLive is set, the result is null; otherwise the sum is returned, possibly all
            /// zeros.
            /// </summary>
            public static Totals Create(IList<Stat> stats, bool onlyShowLive)
            {
                Totals totals = new Totals();
                bool effective = false;
                foreach (var stat in stats)
                {
                    if (stat.VotingTotals != null)
                        effective = true;
                    var votingTotal = stat.Article.Stats.LastVotingTotalsForVotes(stat.Votes);
                    if (votingTotal != null)
                        for (int vote = 0; vote < LENGTH; vote++)
                            totals[vote] += votingTotal[vote];
                }
                if (!effective)
                    if (onlyShowLive)
                        return null;
                return totals;
            }
            public Totals(string xml)
            {
                var parts = xml.Split(':');
                for (int n = 0; n < LENGTH; n++)
                    _Votes[n] = int.Parse(parts[n]);
            }
            public override string ToString()
            {
                // Drops the first two characters, so "0:3:1:4:2:9" prints as "3:1:4:2:9".
                return XmlWrite.Substring(2);
            }
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            // Prints each status name followed by its five counts, then any exclusion flags. The
            // name comes from casting vote / 5, which gives 0, 1, 2 and 3 at slots 1, 6, 11 and
            // 16.
            for (int vote = 1; vote <= 20; vote++)
            {
                if ((vote % 5) == 1)
                {
                    if (vote > 1)
                        s.Append(' ');
                    s.Append(((Status)(vote / 5)).ToString());
                }
                s.Append(':');
                s.Append(_Votes[vote]);
            }
            if (UserExcluded)
                s.Append(" UserExcluded");
            if (AutoExcluded)
                s.Append(" AutoExcluded");
            return s.ToString();
        }

        /// <summary>
        /// For each vote value 1 to 5, adds that value's counts over all statuses and requires an
        /// exact match with totals.
        /// </summary>
        public bool Matches(Totals totals)
        {
            for (int vote = 1; vote <= 5; vote++)
            {
                int count = 0;
                foreach (var status in Statuses)
                    count += this[status, vote];
                if (count != totals[vote])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same sums as Matches but only requires that none exceeds totals, so this
        /// breakdown can still grow into them.
        /// </summary>
        public bool Preceeds(Totals totals)
        {
            for (int vote = 1; vote <= 5; vote++)
            {
                int count = 0;
                foreach (var status in Statuses)
                    count += this[status, vote];
                if (count > totals[vote])
                    return false;
            }
            return true;
        }

        public bool Preceeds(Voting previous)
        {
            for (int index = 0; index < _Length; index++)
                if (_Votes[index] > previous[index])
                    return false;
            return true;
        }

        public void Add(Voting v)
        {
            for (int vote = 0; vote < _Length; vote++)
                _Votes[vote] += v[vote];
        }

        /// <summary>
        /// Adds votes on top of this instance's counts and yields each resulting layout over slots
        /// 1 to 20. When totals is given, layouts whose per-value sums exceed it are pruned.
        /// Without createCopies the same changing instance is yielded each time, so read it before
        /// advancing; the counts return to their start only when the enumeration finishes.
        /// </summary>
        public IEnumerable<Voting> Enumerate(int votes, Totals totals, bool createCopies)
        {
            return EnumerateRecursive(this, votes, totals, createCopies);
        }

        static IEnumerable<Voting> EnumerateRecursive(Voting votes, int vote, Totals totals, bool createCopies)
        {
            // Each level places one vote at slot 20 and moves it down one slot per step until it
            // leaves through slot 1, which restores the counts the level started with. Because
            // every level scans every slot, the same layout can be yielded once per placement
            // order.
            vote--;
            bool more = vote > 0;
            votes[20]++;
            for (int index = 20; index > 0; index--)
            {
                // A pruned layout is neither yielded nor extended, but the vote still moves down
                // so lower slots are tried.
                if (totals == null || (votes.Preceeds(totals)))
                {
                    if (more)
                    {
                        foreach (var v in EnumerateRecursive(votes, vote, totals, createCopies))
                            yield return v;
                    }
                    else
                        if (createCopies)
                            yield return votes.CreateCopy();
                        else
                            yield return votes;
                }
                votes.MoveDown(index);
            }
            yield break;
        }
    }
}
