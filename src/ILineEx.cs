/*
 * Statistics for one line, plus the text shown for that line.
 */
namespace ArticleRatings
{
    public interface ILineEx : IStatEx
    {
        string LineText { get; }
    }
}
