/*
 * Declares the event handler signature, which takes a sender object and LibraryBuiltEventArgs.
 */
using Tools.Build;

namespace Tools.Build.Events
{
    public delegate void LibraryBuiltEventHandler(object sender, LibraryBuiltEventArgs args);
}
