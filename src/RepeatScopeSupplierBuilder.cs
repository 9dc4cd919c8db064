/*
 * Collects the settings for one RepeatScopeSupplier and creates it once. The constructor stores
 * the host, the invalidated scope, the builder and the caller details; EachAvailableAfter
 * optionally adds a precondition; Greedily or Lazily then passes everything, with the greedy flag,
 * to the supplier constructor.
 */
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping {
  internal class RepeatScopeSupplierBuilder<TScope>:
      ScopeHost.IPreconditionableScopeSupplierBuilder<TScope>, ScopeHost.IScopeSupplierBuilder<TScope>
      where TScope: class, IScope {
    private readonly IScopeHost _host;
    private readonly TScope _invalidatedScope;
    private readonly RepeatScopeBuilder<IAdopted<TScope>> _builder;
    private readonly string _name;
    private readonly string _callerFilePath;
    private readonly string _callerMemberName;
    private readonly int _callerLineNumber;
    /// <summary>
    /// Set by Build, after which every later call to EachAvailableAfter, Greedily or Lazily fails
    /// the not-used check.
    /// </summary>
    private bool _used = false;
    private ScopeAvailabilityPrecondition _precondition = null;

    internal RepeatScopeSupplierBuilder(
        IScopeHost host,
        TScope invalidatedScope,
        RepeatScopeBuilder<IAdopted<TScope>> builder,
        string name,
        string callerFilePath,
        string callerMemberName,
        int callerLineNumber) {
      _host = Check.NotNull(host);
      _invalidatedScope = Check.NotNull(invalidatedScope);
      _builder = Require.NotNull(builder);
      _name = name;
      _callerFilePath = callerFilePath;
      _callerMemberName = callerMemberName;
      _callerLineNumber = callerLineNumber;
    }

    private void CheckNotUsed() =>
        Check.True(!_used, "This ScopeSupplierBuilder is already used.");

    public ScopeHost.IScopeSupplierBuilder<TScope> EachAvailableAfter(
        ScopeAvailabilityPrecondition precondition) {
      Require.NotNull(precondition);
      CheckNotUsed();
      // A second precondition is rejected rather than replacing the first.
      Check.True(
          _precondition == null, "Invalid ScopeSupplierBuilder state: EachAvailableAfter() cannot be " +
          "called twice.");
      _precondition = precondition;
      return this;
    }

    /// <summary>
    /// A greedy supplier builds each scope as soon as its precondition completes; a lazy one waits
    /// for the first GetCurrentScope call.
    /// </summary>
    public RepeatScopeSupplier<TScope> Greedily() => Build(isGreedy: true);

    public RepeatScopeSupplier<TScope> Lazily() => Build(isGreedy: false);

    private RepeatScopeSupplier<TScope> Build(bool isGreedy) {
      CheckNotUsed();
      // Marked before construction, so the builder stays used even if the supplier constructor
      // throws.
      _used = true;
      return new RepeatScopeSupplier<TScope>(
          _host,
          _precondition,
          _builder,
          isGreedy,
          _invalidatedScope,
          _name,
          _callerFilePath,
          _callerMemberName,
          _callerLineNumber);
    }
  }
}
