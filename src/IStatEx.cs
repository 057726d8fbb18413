/*
 * Describes the statistics a line exposes: count, update time, views, votes, rating, popularity,
 * weighted values and an analysis text. Vote totals and voting can be set, while every other
 * member is read-only.
 */
using System;

namespace ArticleRatings
{
    public interface IStatEx
    {
        int StatCount { get; }
        DateTime StatUpdated { get; }
        int StatViews { get; }
        int StatVotes { get; }
        Voting.Totals StatVoteTotals { get; set; }
        Voting StatVoting { get; set; }
        float StatRating { get; }
        float StatPopularity { get; }
        float StatWeightedRating { get; }
        float StatWeightedPopularity { get; }
        string StatAnalysis { get; }
        /// <summary>
        /// Each Changed flag pairs with the value of the same name above.
        /// </summary>
        bool StatCountChanged { get; }
        bool StatUpdatedChanged { get; }
        bool StatViewsChanged { get; }
        bool StatVotesChanged { get; }
        bool StatRatingChanged { get; }
        bool StatPopularityChanged { get; }
        bool StatWeightedRatingChanged { get; }
        bool StatWeightedPopularityChanged { get; }
        bool StatAnalysisChanged { get; }
        bool IsDuplicate(ILineEx o);
        bool HasChanges { get; }
        float CalculatedPopularity { get; }
    }
}
