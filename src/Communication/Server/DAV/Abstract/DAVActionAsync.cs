/*
 * Base for DAV actions that run only asynchronously: the synchronous Execute is sealed to always
 * throw, so subclasses must implement BeginExecute instead.
 */
using System;
using System.Threading.Tasks;
using Communication.Interfaces;

namespace Communication.Server.DAV.Abstract
{
    public abstract class DAVActionAsync : DAVAction, IActionAsync
    {
        protected DAVActionAsync(DAVContext davc) : base(davc)
        {}
        public sealed override void Execute() 
            => throw new NotSupportedException("E4343-03: use [IActionAsync].");

        public abstract Task<int> BeginExecute();
    }
}
