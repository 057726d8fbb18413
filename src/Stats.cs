/*
 * Keeps an article's rating snapshots as a sorted list of Stat keyed by DateTime and ordered by
 * StatComparer, with "last" meaning the final entry in that order. Lookup methods scan Values
 * forward or in reverse to find the latest voting totals, single included voting or analysis for a
 * vote count. StatEx records pair one snapshot's values with flags for which fields differ from
 * the snapshot before it, and CreateStatEx is where all those flags are computed. The LineEx
 * classes wrap a StatEx for display rows of a user, an article or one snapshot. With duplicates
 * hidden, duplicate snapshots are dropped first, so the flags compare against the previous kept
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace ArticleRatings
{
	public class Stats: SortedList<DateTime, Stat>
	{
		#region Constructors

		public Stats()                            : base(new StatComparer())    {}
		public Stats(IDictionary<DateTime, Stat> old) : base(old, new StatComparer()) {}
		#endregion

		#region Object overrides

		/// <summary>
		/// Keys by stat.DateTime; SortedList.Add throws ArgumentException when the comparer finds
		/// an equal key already present.
		/// </summary>
		public void Add(Stat stat)
		{
			Add(stat.DateTime, stat);
		}
		#endregion

		#region Public properties

		/// <summary>
		/// Null when the list is empty, so every Last* property below returns null rather than
		/// throwing.
		/// </summary>
		public Stat     LastStat           { get { return (Count == 0) ? (Stat)    null :  Values [Count-1];           } }
		public int?     LastCount          { get { return     LastStat == null ? (int?)   null :  LastStat.Count;    } }
		public DateTime?LastUpdated        { get { return     LastStat == null ? (DateTime?) null : LastStat.Updated;  } }
		public int?     LastViews          { get { return     LastStat == null ? (int?)   null : LastStat.Views;      } }
		public int?     LastVotes          { get { return     LastStat == null ? (int?)   null : LastStat.Votes;      } }
		public float?   LastRating         { get { return     LastStat == null ? (float?) null : LastStat.Rating;     } }
		public float?   LastPopularity     { get { return     LastStat == null ? (float?) null : LastStat.Popularity; } }
		public float?   LastWeightedRating { get { return     LastStat == null ? (float?) null : LastStat.WeightedRating; } }
		public float?   LastWeightedPopularity { get { return LastStat == null ? (float?) null : LastStat.WeightedPopularity; } }
		#endregion

		#region Public methods

		/// <summary>
		/// Walks in list order; from the entry equal to stat under == onward, returns the first
		/// VotingTotals found, so that entry's own totals win over later ones. Returns null if stat
		/// is not in the list or no entry from it onward has totals.
		/// </summary>
		public Voting.Totals NextVotingTotals(Stat stat)
		{
			bool found = false;

			foreach(Stat s in Values) {
				if(s == stat)						found = true;
				if(found && s.VotingTotals != null)	return s.VotingTotals;
			}

			return null;
		}

		public Voting.Totals LastVotingTotalsForVotes(int votes)
		{
			// LastOrDefault picks the newest matching entry; entries at that vote count without
			// totals are skipped, not returned as null.
			Stat stat = Values.LastOrDefault(s => s.Votes == votes && s.VotingTotals != null);
			return stat == null ? null : stat.VotingTotals;
		}

		public Voting LastSingleIncludedVotingsForVotes(int votes)
		{
			// Enumerable.Reverse yields a reversed sequence and leaves the list unchanged; only a
			// VotingsIncluded list of exactly one element counts, so entries with zero or several
			// votings are passed over.
			foreach(Stat s in Values.Reverse()) {
				if(s.Votes == votes) {
					List<Voting> vs = s.VotingsIncluded;

					if(vs != null && vs.Count == 1)		return vs[0];
				}
			}
			return null;
		}

		public Voting LastSingleIncludedVotings
		{
			get {
				// Same newest-first search as LastSingleIncludedVotingsForVotes, but with no
				// vote-count filter.
				foreach(Stat s in Values.Reverse()) {
					List<Voting> vs = s.VotingsIncluded;

					if(vs != null && vs.Count == 1)		return vs[0];
				}
				return null;
			}
		}
		public string LastAnalysis(int votes)
		{
			Stat stat = Values.LastOrDefault(s => s.Votes == votes && !string.IsNullOrEmpty(s.Analysis));
			return stat == null ? null : stat.Analysis;
		}

		/// <summary>
		/// If the new details duplicate the latest snapshot under Stat.IsDuplicate, they are folded
		/// into it; otherwise they become a new entry keyed by their own DateTime.
		/// </summary>
		public void MergeArticlePage(Stat details)
		{
			Stat last = LastStat;

			if(last == null || !last.IsDuplicate(details))
				Add(details);
			else
				last.MergeArticlePage(details);
		}

		/// <summary>
		/// An index out of range gives an empty StatEx (zeros, all flags false); index 0 has no
		/// predecessor, so all flags are true; any other index is compared with the entry before
		/// it.
		/// </summary>
		public IStatEx StatEx(int i)
		{
			if(i < 0 || i >= Count)
				return new StatEx();
			Stat stat = Values[i];

			if(i == 0)
				return new StatEx(stat, true);

			Stat prev = Values[i-1];
			return    CreateStatEx(stat, prev);
		}

		public IStatEx StatEx(DateTime dt)
		{
			// Stops at the first entry later than dt, leaving last as the entry just before that
			// point and preLast as the one before it. If the first entry is already later than dt
			// or the list is empty, returns null, unlike the index overload.
			Stat last = null, preLast = null;

			foreach(Stat stat in Values) {
				if(stat.DateTime > dt)
					break;
				preLast = last;
				last    = stat;
			}

			if(last    == null)
				return null;
			if(preLast == null)
				return new StatEx(last, true);

			return CreateStatEx(last, preLast);
		}

		/// <summary>
		/// Each flag is true when that field differs from prev; floats are compared exactly, and
		/// voting totals and analysis are not compared.
		/// </summary>
		private static IStatEx CreateStatEx(Stat stat, Stat prev)
		{
			bool count      = stat.Count          != prev.Count;
			bool updated    = stat.Updated        != prev.Updated;
			bool views      = stat.Views          != prev.Views;
			bool votes      = stat.Votes          != prev.Votes;
			bool rating     = stat.Rating         != prev.Rating;
			bool popularity = stat.Popularity     != prev.Popularity;
			bool weightedr  = stat.WeightedRating != prev.WeightedRating;
			bool weightedp  = stat.WeightedPopularity != prev.WeightedPopularity;

			return new StatEx(stat, count, updated, views, votes, rating, popularity, weightedr, weightedp);
		}

		public IStatEx StatExLast
		{
			get {
				// On an empty list this asks for index -1 and so gets the empty StatEx.
				return StatEx(Count-1);
			}
		}

		public IEnumerable<ILineEx> LineExEnumerable
		{
			get {
				// Without hiding, there is one row per entry with flags against its immediate
				// predecessor; ToList builds all the rows when the property is read.
				if(!Glob.HideDuplicates) {
					return Values.Select((Stat stat, int i) => {
						return (ILineEx) new DetailLineEx(stat, StatEx(i));
					}).ToList();
				}

				return LineExEnumerableHideDuplicates.Select    ((IDetailLineEx detail) => {
					return (ILineEx) detail;
				});
			}
		}

		public IEnumerable<IDetailLineEx> LineExEnumerableHideDuplicates
		{
			get {
				// remove duplicates
				Func<IEnumerable<Stat>, IEnumerable<Stat>> filter = (IEnumerable<Stat> list) => {

					// Keeps the first entry, any entry carrying VotingTotals or Votings, and any
					// entry that is not a duplicate of its predecessor in the unfiltered list, not
					// the previous kept one.
					List<Stat> filtered = new List<Stat>();
					Stat prev = null;

					foreach(Stat stat in list) {
						if(prev == null || stat.VotingTotals != null || stat.Votings != null || !stat.IsDuplicate(prev)) {
							// Guards against the same entry being added twice.
							if(!filtered.Contains(stat))
								filtered.Add(stat);
						}
						prev = stat;
					}

					// The final entry is always kept so the latest snapshot shows. Example: for A,
					// B duplicating A, and C duplicating B, the result is A, C.
					if(prev != null && !filtered.Contains(prev))
						filtered.Add(prev);

					return filtered;
				};


				// add query to enumerable
				Func<IEnumerable<Stat>, IEnumerable<IDetailLineEx>> query = (IEnumerable<Stat> filtered) => {

					List<IDetailLineEx> lines = new List<IDetailLineEx>();
					Stat prev = null;

					foreach(Stat stat in filtered) {

						// Flags compare with the previous kept entry, so a change spread over
						// dropped duplicates shows on the next kept row; the first row has all
						// flags true.
						IStatEx statex = prev == null ? new StatEx(stat, true) : CreateStatEx(stat, prev);

						lines.Add(new DetailLineEx(stat, statex));
						prev = stat;
					}
					return lines;
				};

				return query(filter(Values));
			}
		}
		#endregion
	}

	/// <summary>
	/// Plain record of one snapshot's values plus per-field change flags; no constructor here sets
	/// StatVoting or StatAnalysis.
	/// </summary>
	public class StatEx: IStatEx
	{
		#region Public properties

		public int StatCount
		{
			get;
			set;
		}

		public DateTime StatUpdated
		{
			get;
			set;
		}

		public int StatViews
		{
			get;
			set;
		}
		public int StatVotes
		{
			get;
			set;
		}

		public Voting.Totals StatVoteTotals
		{
			get;
			set;
		}

		public Voting StatVoting
		{
			get;
			set;
		}

		public float StatRating
		{
			get;
			set;
		}

		public float StatPopularity
		{
			get;
			set;
		}

		public float StatWeightedRating
		{
			get;
			set;
		}
	
		public float StatWeightedPopularity
		{
			get;
			set;
		}

		public virtual string StatAnalysis
		{
			get;
			set;
		}

		public bool StatCountChanged
		{
			get;
			set;
		}

		public bool StatUpdatedChanged
		{
			get;
			set;
		}

		public bool StatViewsChanged
		{
			get;
			set;
		}

		public bool StatVotesChanged
		{
			get;
			set;
		}

		public bool StatRatingChanged
		{
			get;
			set;
		}

		public bool StatPopularityChanged
		{
			get;
			set;
		}

		public bool StatWeightedRatingChanged
		{
			get;
			set;
		}

		public bool StatWeightedPopularityChanged
		{
			get;
			set;
		}

		public bool StatAnalysisChanged
		{
			// True whenever an analysis is present; this is not a comparison with an earlier
			// value.
			get { return !string.IsNullOrEmpty(StatAnalysis); }
		}

		public float CalculatedPopularity
		{
			// Rating times log10 of votes, e.g. rating 4.5 with 100 votes gives 9; with 0 votes
			// Log10 gives negative infinity, so the result is negative infinity, or NaN when the
			// rating is also 0.
			get { return (float) (StatRating * Math.Log10(StatVotes)); }
		}
		#endregion

		#region Constructors

		public StatEx(int count, DateTime updated, int views, int votes, Voting.Totals voteTotals, float rating, float popularity, float weightedRating, float weightedPopularity, 
		              bool bCount, bool bUpdated, bool bViews, bool bVotes, bool bRating, bool bPopularity, bool bWeightedRating, bool bWeightedPopularity)
		{
			StatCount      = count;
			StatUpdated    = updated;
			StatViews      = views;
			StatVotes      = votes;
			StatVoteTotals = voteTotals;
			StatRating     = rating;
			StatPopularity = popularity;
			StatWeightedRating = weightedRating;
			StatWeightedPopularity = weightedPopularity;

			StatCountChanged      = bCount;
			StatUpdatedChanged    = bUpdated;
			StatViewsChanged      = bViews;
			StatVotesChanged      = bVotes;
			StatRatingChanged     = bRating;
			StatPopularityChanged = bPopularity;
			StatWeightedRatingChanged     = bWeightedRating;
			StatWeightedPopularityChanged = bWeightedPopularity;
		}

		public StatEx(Stat stat, bool bCount, bool bUpdated, bool bViews, bool bVotes, bool bRating, bool bPopularity, bool bWeightedRating, bool bWeightedPopularity): 
		this(stat.Count, stat.Updated, stat.Views, stat.Votes, stat.VotingTotals, stat.Rating, stat.Popularity, stat.WeightedRating, stat.WeightedPopularity, 
		     bCount, bUpdated, bViews, bVotes, bRating, bPopularity, bWeightedRating, bWeightedPopularity){}

		/// <summary>
		/// Copies the one flag value to all eight change flags.
		/// </summary>
		public StatEx(Stat stat, bool b): this(stat, b, b, b, b, b, b, b, b){}

		public StatEx(Stat stat): this(stat, false)
		{}

		public StatEx(): this(0 , DateTime.MinValue, 0, 0, null, 0, 0f, 0f, 0f, false, false, false, false, false, false, false, false)
		{}
		#endregion

		#region Overrides

		/// <summary>
		/// Equality is judged only on votes, rating and popularity; count, views and update time
		/// are ignored.
		/// </summary>
		public bool IsDuplicate(ILineEx o)
		{
			if(StatVotes     != o.StatVotes)
				return false;
			if(StatRating    != o.StatRating)
				return false;
			if(StatPopularity!= o.StatPopularity)
				return false;

			return true;
		}

		#endregion

		#region IStatEx Members

		public bool HasChanges
		{
			// Only the votes, rating and popularity flags count; changes to count, views or
			// weighted values alone give false.
			get {
				if(StatVotesChanged)				return true;
				if(StatRatingChanged)				return true;
				if(StatPopularityChanged)			return true;
				return false;
			}
		}
		#endregion
	}

	/// <summary>
	/// Display row that forwards every stat member to the wrapped IStatEx; the StatVoteTotals and
	/// StatVoting setters write into that wrapped object, not into the row.
	/// </summary>
	public class LineEx: ILineEx
	{
		#region Public properties

		protected IStatEx StatEx
		{
			get;
			private set;
		}

		public string LineText
		{
			get;
			private set;
		}
		#endregion

		#region IStatEx Members
		public int StatCount
		{
			get { return StatEx.StatCount; }
		}

		public DateTime StatUpdated
		{
			get { return StatEx.StatUpdated; }
		}

		public int StatViews
		{
			get { return StatEx.StatViews; }
		}

		public int StatVotes
		{
			get { return StatEx.StatVotes; }
		}

		public Voting.Totals StatVoteTotals
		{
			get { return StatEx.StatVoteTotals;}
			set { StatEx.StatVoteTotals = value;}
		}

		public Voting StatVoting
		{
			get {return StatEx.StatVoting;}
			set {StatEx.StatVoting = value;}
		}

		public float StatRating
		{
			get { return StatEx.StatRating; }
		}

		public float StatPopularity
		{
			get { return StatEx.StatPopularity; }
		}

		public float StatWeightedRating
		{
			get { return StatEx.StatWeightedRating; }
		}

		public float StatWeightedPopularity
		{
			get { return StatEx.StatWeightedPopularity; }
		}

		public virtual string StatAnalysis
		{
			get { return StatEx.StatAnalysis; }
		}

		public bool StatCountChanged
		{
			get { return StatEx.StatCountChanged; }
		}

		public bool StatUpdatedChanged
		{
			get { return StatEx.StatUpdatedChanged; }
		}

		public bool StatViewsChanged
		{
			get { return StatEx.StatViewsChanged; }
		}

		public bool StatVotesChanged
		{
			get { return StatEx.StatVotesChanged; }
		}

		public bool StatRatingChanged
		{
			get { return StatEx.StatRatingChanged; }
		}

		public bool StatPopularityChanged
		{
			get { return StatEx.StatPopularityChanged;}
		}

		public bool StatWeightedRatingChanged
		{
			get { return StatEx.StatWeightedRatingChanged; }
		}

		public bool StatWeightedPopularityChanged
		{
			get { return StatEx.StatWeightedPopularityChanged; }
		}

		public bool StatAnalysisChanged
		{
			// Uses the virtual StatAnalysis, so an override such as DetailLineEx's decides this
			// flag.
			get { return !string.IsNullOrEmpty(StatAnalysis); }
		}

		public float CalculatedPopularity
		{
			get { return (float) (StatRating * Math.Log10(StatVotes)); }
		}
		#endregion

		#region Constructors

		public LineEx(string text, IStatEx stat)
		{
			LineText = text;
			// A null stat is replaced by an empty StatEx, so the forwarding members never see
			// null.
			StatEx   = stat ?? new StatEx();
		}
		#endregion

		#region Overrides

		public bool IsDuplicate(ILineEx o)
		{
			return StatEx.IsDuplicate(o);
		}

		#endregion

		#region IStatEx Members

		public bool HasChanges
		{
			get { return StatEx.HasChanges; }
		}
		#endregion
	}

	public class UserLineEx: LineEx, IUserLineEx
	{
		#region Public properties

		public User User
		{
			get;
			private set;
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Labels the row with the user's name and takes its figures from StatTotals(false).
		/// </summary>
		public UserLineEx(User user): base(user.Name, user.StatTotals(false))
		{
			User = user;

			Voting  vt = new Voting();

			// Gathers each article's latest single included voting into one Voting via Add;
			// articles without one are skipped.
			foreach(Article a in user.Articles.Values) {
				Voting v = a.Stats.LastSingleIncludedVotings;

				if(v != null)
					vt.Add(v);
			}

			StatVoting = vt;
		}
		#endregion
	}

	public class ArticleLineEx: LineEx, IArticleLineEx
	{
		#region Public properties

		public Article Article
		{
			get;
			private set;
		}
		#endregion

		#region Constructors

		public ArticleLineEx(Article article, IStatEx statex): base(article.Name, statex)
		{
			Article = article;
		}

		/// <summary>
		/// Starts from the latest snapshot's StatEx; for an article with no snapshots this is the
		/// empty StatEx, so the lookups below search for a vote count of 0.
		/// </summary>
		public ArticleLineEx(Article article): this(article, article.Stats.StatExLast)
		{
			// When the latest snapshot has no totals, borrows the newest totals recorded at the
			// same vote count.
			if(StatVoteTotals == null) {
				Voting.Totals voteTotals = article.Stats.LastVotingTotalsForVotes(StatVotes);
				if(voteTotals != null) {
					StatVoteTotals = voteTotals;
				}
			}
			if(StatVoting == null) {
				StatVoting = article.Stats.LastSingleIncludedVotingsForVotes(StatVotes);
			}
		}
		#endregion
	}

	public class DetailLineEx: LineEx, IDetailLineEx
	{
		#region Public properties

		public Stat Stat
		{
			get;
			private set;
		}

		public override string StatAnalysis
		{
			get {
				// For a snapshot tied to an article, shows its own Analysis only when votes,
				// rating or popularity changed, otherwise null; without an article it falls back
				// to the wrapped StatEx.
				if(Stat.Article != null) {
					if(!StatEx.HasChanges)
						return null;
					return Stat.Analysis;
				} else {
					return base.StatAnalysis;
				}
			}
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Labels the row with the snapshot time converted to local time and formatted by
		/// ToNormalDisplay.
		/// </summary>
		public DetailLineEx(Stat stat, IStatEx statEx): base(stat.DateTime.ToLocalTime().ToNormalDisplay(), statEx)
		{
			Stat = stat;

			if(Stat.Article != null) {
				// Takes the newest single included voting at this row's vote count, even when it
				// comes from another snapshot.
				StatVoting = stat.Article.Stats.LastSingleIncludedVotingsForVotes(StatVotes);
			}
		}
		#endregion
	}
}
