/*
 * Creates observer lists whose logger category is the observable type. Notify calls the given
 * action on every registered observer and logs a warning for each exception, so one failing
 * observer does not stop the rest.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Com.Lego.Flipper.Windows.Util
{
    internal class ErrorLoggingObserverableHelperFactory : IObserverableHelperFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public ErrorLoggingObserverableHelperFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public IObserverableHelper<Tobserver> Create<Tobservable, Tobserver>()
        {
            return new ErrorLoggingObserverableHelper<Tobserver>(_loggerFactory.CreateLogger<Tobservable>());
        }

        private class ErrorLoggingObserverableHelper<Tobserver> : IObserverableHelper<Tobserver>
        {
            private readonly ILogger _logger;
            /// <summary>
            /// A ConcurrentBag keeps no order and allows duplicates, so an observer added twice is
            /// notified twice. Nothing is ever removed, and Notify walks a snapshot, so observers
            /// added during a pass wait for the next one.
            /// </summary>
            private readonly ConcurrentBag<Tobserver> _observers = new ConcurrentBag<Tobserver>();

            public ErrorLoggingObserverableHelper(ILogger logger)
            {
                this._logger = logger;
            }

            public void Add(Tobserver observer)
            {
                _observers.Add(observer);
            }

            public void Notify(Action<Tobserver> func)
            {
                foreach (var tobserver in _observers)
                {
                    try
                    {
                        func(tobserver);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to notify observer");
                    }
                }
            }
        }
    }
}
