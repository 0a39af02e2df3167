/*
 * Ranks separator kinds; members take ordinals 0 (lowest) through 8 (higest) in declaration order.
 */
namespace Common.Tokenization
{
    public enum SeparatorPriority
    {
        lowest,
        endofline,
        whitespace,
        url,
        path,
        asset,
        dot,
        dash,
        higest
    }
}
