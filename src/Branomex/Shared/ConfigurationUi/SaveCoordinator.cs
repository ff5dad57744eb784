/*
 * Runs one batch of configuration changes across several modules as a step-by-step state machine
 * driven by Tick. Every candidate is first preflighted in order, and only when all pass are they
 * applied in the same order. Each step serializes a request, hands it to the module's exchange
 * function and reads the reply. A Pending answer, or during apply an unknown or failed exchange,
 * switches to polling the same request until a deadline. An apply whose outcome stays unknown ends
 * the batch in NeedsReconciliation, which blocks new batches until BeginReconciliation polls that
 * module to a definite answer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class SaveCoordinator
    {
        /// <summary>
        /// Delay between polls of a pending request; at 250 ms, one full deadline allows about 60
        /// polls.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// How long polling for one request may last. StartPolling and BeginReconciliation each set
        /// a fresh deadline, while ContinuePolling never extends it.
        /// </summary>
        private static readonly TimeSpan ReconciliationTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Per module ID, a function that takes a serialized request and returns the serialized
        /// response; Tick calls it synchronously, so a slow module holds up the caller.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Func<string, string>> _endpoints;
        /// <summary>
        /// Candidates of the current batch in run order; entry i matches _currentResult.Modules[i],
        /// and _index points into both lists.
        /// </summary>
        private readonly List<PendingCandidate> _candidates = new List<PendingCandidate>();
        private BatchResult _currentResult = new BatchResult();
        /// <summary>
        /// Poll means asking again about the operation named by _pollTarget rather than sending a
        /// new one.
        /// </summary>
        private Phase _phase;
        private Phase _pollTarget;
        private int _index;
        /// <summary>
        /// Tick does nothing before this time; it is set to now to act on the next Tick, or one
        /// poll interval ahead.
        /// </summary>
        private DateTime _nextActionAt;
        private DateTime _pollDeadline;
        /// <summary>
        /// True only while BeginReconciliation's polling runs, so a definite answer ends the batch
        /// instead of moving on to the next module.
        /// </summary>
        private bool _isReconciling;
        /// <summary>
        /// Set when an apply's outcome stayed unknown past the deadline; it blocks BeginApplyAll
        /// until a definite answer clears it.
        /// </summary>
        private bool _requiresReconciliation;
        private bool _isPending;

        public SaveCoordinator(IReadOnlyDictionary<string, Func<string, string>> endpoints)
        {
            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }
            // Copies into an ordinal-keyed dictionary, so later changes to the caller's dictionary
            // do not reach the coordinator, and module IDs match case-sensitively, like the
            // duplicate check in BeginApplyAll.
            var local = new Dictionary<string, Func<string, string>>(StringComparer.Ordinal);
            foreach (var endpoint in endpoints)
            {
                // A blank ID or a null function rejects the whole map, so every stored endpoint
                // can be called.
                if (string.IsNullOrWhiteSpace(endpoint.Key) || endpoint.Value == null)
                {
                    throw new ArgumentException(
                        "Module endpoints require a module ID and exchange function.",
                        nameof(endpoints));
                }
                local.Add(endpoint.Key, endpoint.Value);
            }
            _endpoints = local;
        }

        public bool IsPending => _isPending;
        public bool RequiresReconciliation => _requiresReconciliation;
        public BatchResult CurrentResult => _currentResult;

        public bool BeginApplyAll(IReadOnlyList<PendingCandidate> candidates, DateTime utcNow)
        {
            // A batch that is running or waiting on reconciliation is never replaced; the caller
            // gets false and the old result stays.
            if (_isPending || _requiresReconciliation || candidates == null)
            {
                return false;
            }

            // All candidates are validated before any state changes, so one bad entry returns
            // false and leaves the previous batch and its result untouched.
            var snapshots = new List<PendingCandidate>(candidates.Count);
            var moduleIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                // Rejects null or blank fields, scopes other than Player and Server, a second
                // candidate for the same module (moduleIds.Add returns false), and modules with no
                // endpoint.
                if (candidate == null
                    || string.IsNullOrWhiteSpace(candidate.ModuleGuid)
                    || string.IsNullOrWhiteSpace(candidate.RequestId)
                    || string.IsNullOrWhiteSpace(candidate.Revision)
                    || (candidate.Scope != "Player" && candidate.Scope != "Server")
                    || candidate.Payload == null
                    || !moduleIds.Add(candidate.ModuleGuid)
                    || !_endpoints.ContainsKey(candidate.ModuleGuid))
                {
                    return false;
                }
                // The batch keeps what Snapshot returns in place of the caller's objects.
                snapshots.Add(candidate.Snapshot());
            }

            _candidates.Clear();
            _candidates.AddRange(snapshots);
            // An empty list is accepted: the batch is Completed at once, nothing is pending, and
            // Tick does nothing.
            _currentResult = new BatchResult
            {
                State = snapshots.Count == 0 ? "Completed" : "Preflight"
            };
            foreach (var candidate in snapshots)
            {
                // One result entry per candidate, in the same order, so _index addresses both
                // lists.
                _currentResult.Modules.Add(new ModuleApplyResult
                {
                    ModuleGuid = candidate.ModuleGuid
                });
            }
            _index = 0;
            _phase = Phase.Preflight;
            _isReconciling = false;
            _requiresReconciliation = false;
            _isPending = snapshots.Count > 0;
            // Due at once, so the first preflight request goes out on the next Tick.
            _nextActionAt = utcNow;
            return true;
        }

        /// <summary>
        /// Does at most one exchange per call. It builds the request for the current candidate and
        /// phase, sends it to the module, and passes a reply with a matching request ID to the
        /// handler for the phase. Callers drive the batch by calling Tick repeatedly with the
        /// current UTC time.
        /// </summary>
        public void Tick(DateTime utcNow)
        {
            if (!_isPending || utcNow < _nextActionAt)
            {
                return;
            }

            var candidate = _candidates[_index];
            // Poll is sent as its own operation; PhaseName throws for Poll, so it is only asked
            // about Preflight or Apply.
            var operation = _phase == Phase.Poll ? "Poll" : PhaseName(_phase);
            string request;
            try
            {
                request = ModuleConfigProtocolV1.WriteRequest(new UiConfigRequest
                {
                    Operation = operation,
                    RequestId = candidate.RequestId,
                    Scope = candidate.Scope,
                    Revision = candidate.Revision,
                    Payload = candidate.Payload
                });
            }
            catch
            {
                // A request that cannot be written counts as Invalid. A failure while checking or
                // polling a preflight ends the batch as PreflightFailed; anything else ends it as
                // an apply failure.
                FailCurrent("Invalid");
                if (_phase == Phase.Preflight
                    || (_phase == Phase.Poll && _pollTarget == Phase.Preflight))
                {
                    FinishPreflightFailure();
                }
                else
                {
                    FinishApplyFailure();
                }
                return;
            }

            UiConfigResponse response;
            try
            {
                // The reply must echo this candidate's request ID; a mismatch is thrown so it is
                // handled like any failed exchange.
                response = ModuleConfigProtocolV1.ReadResponse(
                    _endpoints[candidate.ModuleGuid](request));
                if (!string.Equals(
                    response.RequestId,
                    candidate.RequestId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Configuration response request ID did not match.");
                }
            }
            catch (Exception)
            {
                HandleExchangeFailure(utcNow);
                return;
            }

            if (_phase == Phase.Poll)
            {
                HandlePollResponse(response, utcNow);
            }
            else if (_phase == Phase.Preflight)
            {
                HandlePreflightResponse(response, utcNow);
            }
            else
            {
                HandleApplyResponse(response, utcNow);
            }
        }

        /// <summary>
        /// Resumes polling the module whose apply result was unknown, with a fresh deadline and the
        /// first poll on the next Tick. It is allowed only after RequireReconciliation and while
        /// nothing is pending; _index still points at that module, and the range check guards it.
        /// </summary>
        public bool BeginReconciliation(DateTime utcNow)
        {
            if (!_requiresReconciliation || _isPending || _index < 0 || _index >= _candidates.Count)
            {
                return false;
            }
            _isReconciling = true;
            _isPending = true;
            _phase = Phase.Poll;
            _pollTarget = Phase.Apply;
            _pollDeadline = utcNow + ReconciliationTimeout;
            _nextActionAt = utcNow;
            _currentResult.State = "Reconciling";
            return true;
        }

        /// <summary>
        /// Pending polls the same preflight. Any other non-Ok status fails the batch before
        /// anything has been applied.
        /// </summary>
        private void HandlePreflightResponse(UiConfigResponse response, DateTime utcNow)
        {
            if (response.Status == "Pending")
            {
                StartPolling(Phase.Preflight, utcNow);
                return;
            }
            if (response.Status != "Ok")
            {
                FailCurrent(response.Status, response.Payload);
                FinishPreflightFailure();
                return;
            }
            AdvancePreflight(utcNow);
        }

        /// <summary>
        /// Ok records the module's revision and moves on. Pending and UnknownRequest mean the
        /// module may still apply the change, so the request is polled instead of failed.
        /// </summary>
        private void HandleApplyResponse(UiConfigResponse response, DateTime utcNow)
        {
            if (response.Status == "Ok")
            {
                MarkApplied(response.Revision);
                AdvanceApply(utcNow);
            }
            else if (response.Status == "Pending" || response.Status == "UnknownRequest")
            {
                StartPolling(Phase.Apply, utcNow);
            }
            else
            {
                FailCurrent(response.Status, response.Payload);
                FinishApplyFailure();
            }
        }

        private void HandlePollResponse(UiConfigResponse response, DateTime utcNow)
        {
            // Preflight polling: Ok moves on, and Pending keeps polling until the deadline and
            // then fails with the Pending message. Any other status, UnknownRequest included,
            // fails the preflight.
            if (_pollTarget == Phase.Preflight)
            {
                if (response.Status == "Ok")
                {
                    AdvancePreflight(utcNow);
                    return;
                }
                if (response.Status == "Pending")
                {
                    if (utcNow >= _pollDeadline)
                    {
                        FailCurrent("Pending");
                        FinishPreflightFailure();
                        return;
                    }
                    ContinuePolling(utcNow);
                    return;
                }
                FailCurrent(response.Status, response.Payload);
                FinishPreflightFailure();
                return;
            }

            // Apply polling: an outcome still unknown past the deadline is not a failure but a
            // reconciliation case, since the module may have applied it. The deadline is only
            // checked on a Pending or UnknownRequest reply, so a late Ok is still accepted.
            if (response.Status == "Pending" || response.Status == "UnknownRequest")
            {
                if (utcNow >= _pollDeadline)
                {
                    RequireReconciliation();
                    return;
                }
                ContinuePolling(utcNow);
                return;
            }
            if (response.Status == "Ok")
            {
                MarkApplied(response.Revision);
                // During reconciliation only the one uncertain module is settled; the batch ends,
                // and later modules stay NotAttempted instead of being applied.
                if (_isReconciling)
                {
                    _requiresReconciliation = false;
                    _isReconciling = false;
                    _isPending = false;
                    _currentResult.State = "Reconciled";
                    MarkRemainingNotAttempted();
                }
                else
                {
                    AdvanceApply(utcNow);
                }
                return;
            }

            // A definite non-Ok status ends the batch. Under reconciliation it ends as
            // ReconciledFailure, otherwise as Failed or PartialFailure.
            FailCurrent(response.Status, response.Payload);
            if (_isReconciling)
            {
                _requiresReconciliation = false;
                _isReconciling = false;
                _isPending = false;
                _currentResult.State = "ReconciledFailure";
                MarkRemainingNotAttempted();
            }
            else
            {
                FinishApplyFailure();
            }
        }

        /// <summary>
        /// A thrown exchange or mismatched reply during preflight fails at once. During a direct
        /// apply the request may already have reached the module, so it is polled like a Pending
        /// reply. While polling an apply it keeps polling until the deadline, then asks for
        /// reconciliation; while polling a preflight it fails.
        /// </summary>
        private void HandleExchangeFailure(DateTime utcNow)
        {
            if (_phase == Phase.Preflight)
            {
                FailCurrent("Failed");
                FinishPreflightFailure();
                return;
            }
            if (_phase == Phase.Apply)
            {
                StartPolling(Phase.Apply, utcNow);
                return;
            }
            if (_pollTarget == Phase.Apply)
            {
                if (utcNow >= _pollDeadline)
                {
                    RequireReconciliation();
                    return;
                }
                ContinuePolling(utcNow);
                return;
            }
            FailCurrent("Failed");
            FinishPreflightFailure();
        }

        /// <summary>
        /// Switches to polling for target. The deadline runs from now, the first poll waits one
        /// interval, and the current module shows Pending with its known revision kept. Example:
        /// Pending at t=0 gives polls from t=0.25 s and a deadline at t=15 s.
        /// </summary>
        private void StartPolling(Phase target, DateTime utcNow)
        {
            _pollTarget = target;
            _phase = Phase.Poll;
            _pollDeadline = utcNow + ReconciliationTimeout;
            _nextActionAt = utcNow + PollInterval;
            _currentResult.State = target == Phase.Apply ? "Applying" : "Preflight";
            SetCurrentStatus("Pending", CurrentRevision(), MessageFor("Pending"));
        }

        /// <summary>
        /// Schedules the next poll without moving the deadline set by StartPolling or
        /// BeginReconciliation.
        /// </summary>
        private void ContinuePolling(DateTime utcNow)
        {
            _nextActionAt = utcNow + PollInterval;
            _currentResult.State = _pollTarget == Phase.Apply ? "Applying" : "Preflight";
            SetCurrentStatus("Pending", CurrentRevision(), MessageFor("Pending"));
        }

        /// <summary>
        /// Moves on to the next candidate's preflight, due at once.
        /// </summary>
        private void AdvancePreflight(DateTime utcNow)
        {
            _index++;
            if (_index < _candidates.Count)
            {
                // The phase is set again because this can be reached from polling.
                _phase = Phase.Preflight;
                _nextActionAt = utcNow;
                return;
            }
            // After the last preflight passes, applying restarts at index 0, so every module is
            // checked before any is changed.
            _phase = Phase.Apply;
            _index = 0;
            _currentResult.State = "Applying";
            _nextActionAt = utcNow;
        }

        private void AdvanceApply(DateTime utcNow)
        {
            _index++;
            if (_index < _candidates.Count)
            {
                // The phase is set again because this can be reached from polling.
                _phase = Phase.Apply;
                _currentResult.State = "Applying";
                _nextActionAt = utcNow;
                return;
            }
            _isPending = false;
            _currentResult.State = "Completed";
        }

        /// <summary>
        /// Marks the current module Failed. A nonempty payload is read as a string message from the
        /// module; if it is empty or cannot be read, the fixed text for status is used. For
        /// example, FailCurrent("Denied") with no payload gives "The module denied this request."
        /// </summary>
        private void FailCurrent(string status, string payload = "")
        {
            string message = string.Empty;
            if (payload.Length > 0)
            {
                try
                {
                    message = ModuleConfigProtocolV1.DeserializePayload<string>(payload);
                }
                catch
                {
                    message = string.Empty;
                }
            }
            SetCurrentStatus(
                "Failed",
                CurrentRevision(),
                message.Length > 0 ? message : MessageFor(status));
        }

        private void MarkApplied(string revision)
        {
            SetCurrentStatus("Applied", revision, "Configuration applied.");
        }

        private void SetCurrentStatus(string status, string revision, string message)
        {
            // Writes to the entry at _index. An empty or null revision leaves the earlier one in
            // place, so a reply without a revision does not erase it.
            var entry = _currentResult.Modules[_index];
            entry.Status = status;
            if (!string.IsNullOrEmpty(revision))
            {
                entry.Revision = revision;
            }
            entry.Message = message;
        }

        /// <summary>
        /// Lets pending and failed statuses keep the revision the entry already holds.
        /// </summary>
        private string CurrentRevision()
        {
            return _currentResult.Modules[_index].Revision;
        }

        /// <summary>
        /// Preflight ends before any apply, so nothing has been applied. Entries reading Pending
        /// become NotAttempted, and the failing entry already reads Failed.
        /// </summary>
        private void FinishPreflightFailure()
        {
            _isPending = false;
            _currentResult.State = "PreflightFailed";
            foreach (var entry in _currentResult.Modules)
            {
                if (entry.Status == "Pending")
                {
                    entry.Status = "NotAttempted";
                }
            }
        }

        /// <summary>
        /// Example: with three modules, the first Applied and the second Denied, the state is
        /// PartialFailure and the third becomes NotAttempted.
        /// </summary>
        private void FinishApplyFailure()
        {
            _isPending = false;
            _currentResult.State = HasAppliedModule() ? "PartialFailure" : "Failed";
            MarkRemainingNotAttempted();
        }

        /// <summary>
        /// Leaves _index on the uncertain module and keeps it Pending, so BeginReconciliation can
        /// resume polling it; meanwhile BeginApplyAll refuses new batches.
        /// </summary>
        private void RequireReconciliation()
        {
            _isPending = false;
            _requiresReconciliation = true;
            _isReconciling = false;
            _currentResult.State = "NeedsReconciliation";
            SetCurrentStatus(
                "Pending",
                CurrentRevision(),
                "The apply result is unknown. Reconcile with the module before retrying.");
            MarkRemainingNotAttempted();
        }

        private bool HasAppliedModule()
        {
            foreach (var module in _currentResult.Modules)
            {
                if (module.Status == "Applied")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only entries after _index change, and Applied ones are kept; the current and earlier
        /// entries keep their status.
        /// </summary>
        private void MarkRemainingNotAttempted()
        {
            for (int index = 0; index < _currentResult.Modules.Count; index++)
            {
                if (index > _index && _currentResult.Modules[index].Status != "Applied")
                {
                    _currentResult.Modules[index].Status = "NotAttempted";
                }
            }
        }

        /// <summary>
        /// Fallback text per status; Failed and any unlisted status get the generic message.
        /// </summary>
        private static string MessageFor(string status)
        {
            switch (status)
            {
                case "Invalid":
                    return "The module rejected the candidate as invalid.";
                case "Denied":
                    return "The module denied this request.";
                case "Conflict":
                    return "The module configuration changed; reload before applying.";
                case "Busy":
                    return "The module is busy; try again after refreshing its state.";
                case "UnknownRequest":
                    return "The module has not confirmed this request.";
                case "Pending":
                    return "Waiting for the module response.";
                default:
                    return "The module could not complete this request.";
            }
        }

        private static string PhaseName(Phase phase)
        {
            switch (phase)
            {
                case Phase.Preflight:
                    return "Preflight";
                case Phase.Apply:
                    return "Apply";
                default:
                    throw new InvalidOperationException(
                        "Poll is not a direct candidate operation.");
            }
        }

        private enum Phase
        {
            Preflight,
            Apply,
            Poll
        }
    }
}
