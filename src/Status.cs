/*
 * Ranks from Bronze to Platinum, with underlying values 0 to 3 in that order.
 */
namespace ArticleRatings
{
    public enum Status
    {
        Bronze,
        Silver,
        Gold,
        Platinum,
    }
}
