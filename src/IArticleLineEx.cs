/*
 * A display line that also carries the Article its statistics describe.
 */
namespace ArticleRatings
{
    public interface IArticleLineEx : ILineEx, IStatEx
    {
        Article Article { get; }
    }
}
