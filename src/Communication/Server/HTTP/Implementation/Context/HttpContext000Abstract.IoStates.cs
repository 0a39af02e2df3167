namespace Communication.Server.HTTP.Implementation.Context
{
    public abstract partial class HttpContext000Abstract
    {
        protected abstract class IoState
        {
            public override string ToString() => GetType().Name;
        }

        protected class Initial : IoState { }
        protected class Starting : IoState { }
        protected class SecurityEstablished : IoState { }

        /// <summary>
        /// The marker interfaces let the code test what a state allows with "is" checks instead of
        /// listing concrete state types.
        /// </summary>
        protected class ReadHeader : IoState, IShouldReceive { }
        protected class ReadContent : IoState, IShouldReceive, ICanExecute { }
        protected class KeepAlive : IoState, IShouldReceive { }

        // Execute state is an important thing... can't complete the context until we leave the executing state...
        protected class Executing : IoState, ICanExecute, ICanSend, IShouldReceive { }
        protected class WriteHeader : IoState, ICanSend { }
        protected class WriteContent : IoState, ICanSend { }
        protected class Completed : IoState { }

        // websocket mode is going to support both read and write...
        protected class RawMode : IoState, IShouldReceive, ICanSend { }

        // Use pattern matching to determine if we can shut down or not...
        protected class Closing : IoState, IShutdown { }
        protected class Final : IoState, IShutdown { }
    }
}
