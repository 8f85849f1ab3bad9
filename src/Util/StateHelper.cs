/*
 * Holds an enum state and logs each real transition, with the description text fetched only when a
 * change is logged.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Com.Lego.Flipper.Windows.Util
{
    internal class StateHelper<T> where T : Enum
    {
        private readonly ILogger _logger;
        private T _state;

        private readonly Func<string> _desc;

        public StateHelper(ILogger logger, T initialState, Func<string> desc)
        {
            _logger = logger;
            _state = initialState;
            _desc = desc;
        }

        public T State
        {
            get => _state;
            set
            {
                // Values are compared as int, so setting the current value logs nothing; an enum
                // value outside the int range makes Convert.ToInt32 throw OverflowException.
                if (Convert.ToInt32(_state) != Convert.ToInt32(value))
                {
                    _logger.LogInformation($"{_desc()} state change {_state} -> {value}");
                    _state = value;
                }
            }
        }
    }
}
