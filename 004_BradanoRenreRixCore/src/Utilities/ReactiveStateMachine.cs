using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Stateless;

namespace Bradano.RenreRix.Core.Utilities
{
    /// <summary>
    /// A Stateless state machine whose state can be waited on: RunAtState runs an action once,
    /// at once if the machine is in that state, else when it first enters it.
    /// </summary>
    public class ReactiveStateMachine<TState, TTrigger>
    {
        private readonly StateMachine<TState, TTrigger> _stateMachine;
        private readonly BehaviorSubject<TState> _state;

        public ReactiveStateMachine(TState initialState)
        {
            _stateMachine = new StateMachine<TState, TTrigger>(initialState);
            _state = new BehaviorSubject<TState>(initialState);
            _stateMachine.OnTransitioned(transition => _state.OnNext(transition.Destination));
        }

        public StateMachine<TState, TTrigger>.StateConfiguration Configure(TState state)
        {
            return _stateMachine.Configure(state);
        }

        public void Fire(TTrigger trigger)
        {
            _stateMachine.Fire(trigger);
        }

        public void RunAtState(TState state, Action action)
        {
            _state.Where(current => EqualityComparer<TState>.Default.Equals(current, state))
                  .Take(1)
                  .Subscribe(_ => action());
        }
    }
}
