/*
 * Wraps a ValueTask of T for awaiting. The nested awaiter holds an already configured ValueTask
 * awaiter and forwards continuation registration to it, so scheduling follows whatever
 * configuration that awaiter was built with.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    public readonly struct AddGuardiansAwaitable<T>
    {
        private readonly ValueTask<T> _addOnAdoptionTask;

        internal AddGuardiansAwaitable(ValueTask<T> addOnAdoptionTask)
        {
            this._addOnAdoptionTask = addOnAdoptionTask;
        }

        public readonly struct AdditionalGuardiansAwaiter : ICriticalNotifyCompletion
        {
            private readonly ConfiguredValueTaskAwaitable<T>.ConfiguredValueTaskAwaiter _targetAwaiter;

            internal AdditionalGuardiansAwaiter(
                ConfiguredValueTaskAwaitable<T>.ConfiguredValueTaskAwaiter targetAwaiter)
            {
                this._targetAwaiter = targetAwaiter;
            }

            public void OnCompleted(System.Action continuation) => _targetAwaiter.OnCompleted(continuation);

            /// <summary>
            /// Unlike OnCompleted, this path does not flow the ExecutionContext to the
            /// continuation.
            /// </summary>
            public void UnsafeOnCompleted(System.Action continuation) => _targetAwaiter.UnsafeOnCompleted(continuation);
        }
    }
}
