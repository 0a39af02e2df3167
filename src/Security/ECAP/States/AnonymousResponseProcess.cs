/*
 * Plain Pending state that carries no marker interfaces of its own.
 */
namespace Security.ECAP.States
{
    class AnonymousResponseProcess : Pending
    {
    }
}
