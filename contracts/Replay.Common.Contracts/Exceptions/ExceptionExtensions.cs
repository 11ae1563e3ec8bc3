using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The innermost exceptions of the exception's tree: inner exceptions are followed down,
        /// and an AggregateException yields those of each of its inner exceptions in turn.
        /// </summary>
        public static IEnumerable<Exception> Flatten(this Exception exception)
        {
            var aggregate = exception as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count > 0)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    foreach (var leaf in inner.Flatten())
                    {
                        yield return leaf;
                    }
                }
            }
            else if (exception.InnerException != null)
            {
                foreach (var leaf in exception.InnerException.Flatten())
                {
                    yield return leaf;
                }
            }
            else
            {
                yield return exception;
            }
        }
    }
}
