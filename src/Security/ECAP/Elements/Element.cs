/*
 * Empty abstract root type from which the element types derive.
 */
namespace Security.ECAP.Elements
{
    public abstract class Element
    {
    }
}
