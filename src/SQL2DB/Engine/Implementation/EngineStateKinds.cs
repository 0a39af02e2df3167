namespace SQL2DB.Engine.Implementation
{
    /// <summary>
    /// Engine state in which commands may be executed.
    /// </summary>
    internal interface ICanExecute
    {
    }

    /// <summary>
    /// Engine state on the way to another one (opening, closing); open and close requests wait
    /// until it is left.
    /// </summary>
    internal interface ITransitioning
    {
    }

    /// <summary>
    /// Engine state that ends a transition (opened, closed, failed).
    /// </summary>
    internal interface ICompleteTransition
    {
    }
}
