/*
 * A display line that also carries the User its statistics describe.
 */
namespace ArticleRatings
{
    public interface IUserLineEx : ILineEx, IStatEx
    {
        User User { get; }
    }
}
