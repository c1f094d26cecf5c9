/*
 * Part of the lifecycle service: the current state and a signal that onboarding is complete.
 */
using System;
using System.Reactive;

namespace Bradano.RenreRix.Services.Core {
	public partial interface IAppLifecycleService {
		AppLifecycleState LifecycleState { get; }
		IObservable<Unit> OnboardingComplete { get; }
	}
}
