/*
 * A display line tied to a single Stat record and its statistics.
 */
namespace ArticleRatings
{
    public interface IDetailLineEx : ILineEx, IStatEx
    {
        Stat Stat { get; }
    }
}
