/*
 * Six network operation codes, running from Load and Ready through Win.
 */
namespace CaddiesBattle
{
    public enum NetOp
    {
        Load,
        Ready,
        Start,
        Fell,
        Out,
        Win
    }
}
