/*
 * Routes domain commands to aggregate handlers and fans the resulting events out to asynchronous
 * subscribers kept per tenant. Registration methods, most of them reflective scans of assemblies
 * or object instances, fill two tables: one maps a command type to a handler delegate, the other
 * maps a tenant code to an event type to a list of subscriber registrations. Sending a command
 * looks up its delegate, which builds an aggregate, can replay the stored stream into it, calls
 * the aggregate's Handle, checks and adjusts the produced events, runs matching command policies,
 * saves the batch and then publishes each event. Subscribers registered by type are resolved
 * lazily from a scope of the root service provider, so that provider must be set before such
 * events are published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Common.ErrorHandling.Exceptions;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.CQRS.Core.CQRS
{
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;
    using TELTATRO.CQRS.Core.Base;
    using TELTATRO.CQRS.Core.EventStore;
    using TELTATRO.CQRS.Core.Exceptions;
    using TELTATRO.CQRS.Core.Extensions;
    using TELTATRO.CQRS.Core.ReadModel;

    public class MultipleTenantMessageDispatcher : IMessageDispatcher, ICommandSender
    {
        // One of the functions associated with typed commands
        // I noticed in some cases I didn't want certain commands to hydrate the aggregate during command handling
        // I understand why it hydrates too
        // But some of our aggregates have rebuilding events that end up in the event stream each time it's updated
        // And sometimes, there's no need for them

        private class ExecuteCommandDefinition
        {
            /// <summary>
            /// Carries the state of one command execution from SendCommand through the handler
            /// delegate into ExecuteCommandCommon, so the retry path in the obsolete SendCommand
            /// can read HasSavedEvents after a failed first attempt.
            /// </summary>
            internal bool ShouldHydrateAggregateDuringCommandHandling { get; set; }
            internal object Command { get; set; }
            internal string TenantCode { get; set; }
            internal CancellationToken CancellationToken { get; set; }
            internal bool HasSavedEvents { get; set; } // set once the events are saved: a retry after that would save them again

            public ExecuteCommandDefinition()
            {
            }

            /// <summary>
            /// Hydration defaults to true, so callers that pass nothing get the full replay of
            /// stored events before the command is handled.
            /// </summary>
            public ExecuteCommandDefinition(object command, string tenantCode, CancellationToken cancellationToken, bool shouldHydrateAggregateDuringCommandHandling = true)
            {
                ShouldHydrateAggregateDuringCommandHandling = shouldHydrateAggregateDuringCommandHandling;
                Command = command;
                TenantCode = tenantCode;
                CancellationToken = cancellationToken;
            }
        }

        // Internal registration used for async subscribers so we can support lazy resolution per dispatch and per tenant
        internal class SubscriberRegistration
        {
            public Type EventType { get; init; }
            public Type SubscriberType { get; init; }
            /// <summary>
            /// True only for registrations created from a subscriber type, which are resolved from
            /// the provider at publish time; instance-based registrations set it false and ignore
            /// the provider they receive.
            /// </summary>
            public bool RequiresScope { get; init; }
            /// <summary>
            /// Takes the provider chosen by PublishEventToSubscribersAsync (scoped or root), the
            /// event as an untyped object and the tenant code; each registration casts the event
            /// back to its own event type.
            /// </summary>
            public Func<IServiceProvider, object, string, Task> InvokeAsync { get; init; }

            /// <summary>
            /// Produces text such as "MySubscriber -&gt; MyEvent" for the debug log lines written
            /// while publishing.
            /// </summary>
            public override string ToString() => SubscriberType?.Name + " -> " + EventType?.Name;
        }

        /// <summary>
        /// Keyed by the static command type; one handler per command type, shared by all tenants,
        /// since the tenant code travels in ExecuteCommandDefinition instead.
        /// </summary>
        private Dictionary<Type, Func<ExecuteCommandDefinition, Task>> _commandHandlers;
        /// <summary>
        /// Stays null when the second constructor is used; ExecuteCommandCommon then neither loads
        /// nor saves events, and the subscriber scans treat every tenant as able to have an event
        /// store.
        /// </summary>
        private readonly IEventStoreFactory _eventStoreFactory;
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Arbitrary objects; RunPoliciesAsync finds among them those implementing ICommandPolicy
        /// for the exact command and aggregate pair being handled.
        /// </summary>
        private readonly IEnumerable<object> _policies;
        /// <summary>
        /// Tenant code, then event type, then the registrations called in list order; a tenant or
        /// event type with no entry means nothing is published unless the unknown-tenant hook adds
        /// one.
        /// </summary>
        internal Dictionary<string, Dictionary<Type, List<SubscriberRegistration>>> _eventSubscribersAsync;
        /// <summary>
        /// Gates the verbose system-log tracing of dispatch, publishing and subscriber failures;
        /// error-log entries for subscriber faults are written either way.
        /// </summary>
        private readonly bool _isInDebugMode;
        /// <summary>
        /// A short tag that prefixes log lines so output from separate dispatcher instances can be
        /// told apart.
        /// </summary>
        private string _instanceID;
        // Root service provider for lazy subscriber resolution (DI-friendly)
        private IServiceProvider _serviceProvider;

        // Optional hook to auto-initialize a tenant if a subscriber requests a tenant that isn't registered yet
        private Func<string, Task> _onUnknownTenant;

        public MultipleTenantMessageDispatcher(IEventStoreFactory eventStoreFactory, IErrorLogger errorLogger, IServiceProvider serviceProvider,
            bool isInDebugMode = false, IEnumerable<object> policies = null)
        {
            // Both constructors store the given provider even when it is null, so a later
            // SetServiceProvider without replaceExisting only takes effect if null was passed
            // here.
            this._eventStoreFactory = eventStoreFactory;
            this._errorLogger = errorLogger;
            this._isInDebugMode = isInDebugMode;
            this._serviceProvider = serviceProvider;
            this._policies = policies;
            Initialize();
        }

        public MultipleTenantMessageDispatcher(IErrorLogger errorLogger, IServiceProvider serviceProvider,
            bool isInDebugMode = false, IEnumerable<object> policies = null)
        {
            // No event store factory is set on this path, so commands are handled without loading
            // or saving events and only the in-memory results are published.
            this._errorLogger = errorLogger;
            this._isInDebugMode = isInDebugMode;
            this._serviceProvider = serviceProvider;
            this._policies = policies;
            Initialize();
        }

        // Allows host to set (or override) root service provider after construction
        public void SetServiceProvider(IServiceProvider serviceProvider, bool replaceExisting = false)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            // The first non-null provider wins; pass replaceExisting true to swap it. Command
            // handling, the factory builders and lazy subscriber resolution all read the field at
            // call time, so a replacement affects later calls.
            if (_serviceProvider != null && !replaceExisting) return;
            _serviceProvider = serviceProvider;
        }

        public void SetUnknownTenantHandler(Func<string, Task> handler)
        {
            // Passing null removes the hook, so publishing for an unknown tenant or event type
            // returns quietly again.
            _onUnknownTenant = handler;
        }

        private void Initialize()
        {
            string ticks = DateTime.UtcNow.Ticks.ToString();
            // Takes the last five digits of the current tick count; a tick string ending in
            // "54321" gives the ID "54321". The tick count always has far more than five digits,
            // so Substring cannot go negative.
            _instanceID = ticks.Substring(ticks.Length - 5);
            // The old dictionaries are emptied before being replaced, so any code still holding
            // the previous instances, such as the internal subscriber table, also sees them empty.
            _commandHandlers?.Clear();
            _eventSubscribersAsync?.Clear();
            _commandHandlers = new Dictionary<Type, Func<ExecuteCommandDefinition, Task>>();
            _eventSubscribersAsync = new Dictionary<string, Dictionary<Type, List<SubscriberRegistration>>>();
        }

        public virtual void ClearHandlersAndSubscribers()
        {
            // Also produces a new instance ID, so log lines after a reset carry a different tag.
            Initialize();
        }

        public virtual async Task SendCommand<TCommand>(TCommand c, string tenantCode, CancellationToken cancellationToken, bool shouldHydrateAggregateDuringCommandHandling = true) where TCommand : DomainCommand
        {
            // The lookup uses the generic argument, not the runtime type of c, so a derived
            // command sent as its base type reaches the handler registered for the base type.
            if (_commandHandlers.ContainsKey(typeof(TCommand)))
            {
                var executeCommandDefinition = new ExecuteCommandDefinition(c, tenantCode, cancellationToken, shouldHydrateAggregateDuringCommandHandling);
                // Whatever the handler throws, including subscriber failures after events were
                // saved, reaches the caller unchanged; this overload has no retry.
                await _commandHandlers[typeof(TCommand)](executeCommandDefinition);
            }
            else
            {
                throw new InvalidOperationException("No command handler registered for " + typeof(TCommand).Name);
            }
        }

        [Obsolete("Seems like duplicating functionality of the other SendCommand.  Not needed?")]
        public virtual async Task SendCommand(DomainCommand c, Type type, string tenantCode, CancellationToken cancellationToken)
        {
            // Here the key is the caller-supplied type, which need not match c's runtime type; the
            // handler casts the command to its registered type and fails if they disagree.
            if (_commandHandlers.ContainsKey(type))
            {
                var executeCommandDefinition = new ExecuteCommandDefinition(c, tenantCode, cancellationToken);
                try
                {
                    await _commandHandlers[type](executeCommandDefinition);
                }
                catch(Exception ex) when (!executeCommandDefinition.HasSavedEvents)
                {
                    if(_isInDebugMode) _errorLogger.AddToSystemLog($"SendCommand({c.GetType().Name},{type.Name}) FIRST TRY ERROR: {ex}");
                    // Waits 1.5 seconds before the single retry; a cancelled token makes the delay
                    // throw, so no retry happens. A failure on the retry is not caught and
                    // propagates.
                    await Task.Delay(1500, cancellationToken);
                    await _commandHandlers[type](executeCommandDefinition);
                }
            }
            else
            {
                throw new InvalidOperationException("No command handler registered for " + type.Name);
            }
        }

        internal async Task PublishEventToSubscribersAsync(object e, string tenantCode)
        {
            // The runtime type selects the subscribers, so a registration for a base event type
            // does not receive derived events.
            var eventType = e.GetType();

            // The hook runs when either the tenant or the event type for that tenant is missing,
            // so a known tenant with no subscriber for this event also triggers it on every such
            // publish.
            if (!_eventSubscribersAsync.ContainsKey(tenantCode) || !_eventSubscribersAsync[tenantCode].ContainsKey(eventType))
            {
                var hook = _onUnknownTenant;
                if (hook == null) return;
                await hook(tenantCode);
                // Checked again after the hook, because the hook may register nothing; in that
                // case the event is dropped without an error.
                if (!_eventSubscribersAsync.ContainsKey(tenantCode) || !_eventSubscribersAsync[tenantCode].ContainsKey(eventType))
                    return;
            }

            var registrations = _eventSubscribersAsync[tenantCode][eventType];
            if (registrations.Count == 0) return;

            // One scope serves all registrations of this publish; it is created only if at least
            // one of them resolves its subscriber lazily.
            var requiresScope = registrations.Any(r => r.RequiresScope);
            if (requiresScope && _serviceProvider == null)
                throw new InvalidOperationException("Lazy subscriber resolution requires a root IServiceProvider. Call SetServiceProvider() during startup.");

            IServiceScope scope = null;
            IServiceProvider provider = _serviceProvider;

            if (requiresScope)
            {
                // Every registration gets the scoped provider when a scope exists, so lazily
                // resolved subscribers for one event share scoped services and are disposed
                // together.
                scope = _serviceProvider.CreateScope();
                provider = scope.ServiceProvider;
            }

            List<Exception> subscriberExceptions = new List<Exception>();

            try
            {
                // Subscribers run one after another in registration order; a failing subscriber
                // does not stop the ones after it.
                foreach (var reg in registrations)
                {
                    if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].PublishEventAsync[{eventType.Name}] -> Subscriber: {reg}");
                    try
                    {
                        await reg.InvokeAsync(provider, e, tenantCode);
                    }
                    catch (Exception ex)
                    {
                        // Isolate subscriber faults, log and continue.
                        subscriberExceptions.Add(ex);
                        _errorLogger.AddToErrorLog(ex, LogMetaData.Create(tenantCode, null, eventType.Name, reg.SubscriberType?.Name));
                        if (_isInDebugMode) _errorLogger.AddToSystemLog($"Subscriber failure [{reg}]: {ex.Message}");
                    }
                }
            }
            finally
            {
                // The scope is disposed before any collected exception is thrown, so scoped
                // services never outlive this publish.
                scope?.Dispose();
            }

            if (subscriberExceptions.Count > 0)
            {
                // With three subscribers of which two fail, the caller gets an AggregateException
                // holding both; with only one failure, that exception is thrown directly.
                if (subscriberExceptions.Count == 1)
                {
                    throw subscriberExceptions[0];
                }
                else
                {
                    throw new AggregateException("Multiple read model subscriber failures occurred while processing event " + eventType.Name, subscriberExceptions);
                }
            }
        }

        public virtual void AddCommandHandlerFor<TCommand, TAggregate>() where TAggregate : Aggregate
        {
            // A second registration for the same command type throws, even when it names a
            // different aggregate; call ClearHandlersAndSubscribers to start over.
            if (_commandHandlers.ContainsKey(typeof(TCommand))) throw new Exception("Command handler already registered for " + typeof(TCommand).Name);
            // The stored delegate closes over the generic arguments, so the dictionary can hold
            // handlers for unrelated command and aggregate types under one delegate signature.
            _commandHandlers.Add(typeof(TCommand), ExecuteCommand<TCommand, TAggregate>);
            _errorLogger.AddToSystemLog($"[{_instanceID}] *** {typeof(TAggregate).Name} registered command: {typeof(TCommand)}");
        }

        public virtual void AddCommandHandlerFor<TCommand, TAggregate>(Func<TAggregate> aggregateFactory) where TAggregate : Aggregate
        {
            if (_commandHandlers.ContainsKey(typeof(TCommand))) throw new Exception("Command handler already registered for " + typeof(TCommand).Name);
            if (aggregateFactory == null) throw new ArgumentNullException(nameof(aggregateFactory));

            // The factory is invoked on every execution of this command, so each command gets
            // whatever instance the factory returns at that moment.
            _commandHandlers.Add(typeof(TCommand), def => ExecuteCommandUsingFactory<TCommand, TAggregate>(def, aggregateFactory));
            _errorLogger.AddToSystemLog($"[{_instanceID}] *** (Factory) {typeof(TAggregate).Name} registered command: {typeof(TCommand)}");
        }

        private async Task ExecuteCommand<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition) where TAggregate : Aggregate
        {
            var commandName = executeCommandDefinition.Command.GetType().Name;
            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}])");

            // The aggregate is created with an empty ID; ExecuteCommandCommon replaces it with the
            // command's AggregateID before any events are loaded.
            var agg = AggregateFactory.CreateInstance<TAggregate>(_serviceProvider, Guid.Empty);
            await ExecuteCommandCommon<TCommand, TAggregate>(executeCommandDefinition, agg, commandName);
        }

        private async Task ExecuteCommandUsingFactory<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition, Func<TAggregate> factory) where TAggregate : Aggregate
        {
            var commandName = executeCommandDefinition.Command.GetType().Name;
            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand(Factory)[{commandName}])");

            // A null aggregate from the factory fails here with the aggregate type name, before
            // any event store is created.
            var agg = factory() ?? throw new InvalidOperationException("Factory returned null for aggregate type " + typeof(TAggregate).FullName);
            await ExecuteCommandCommon<TCommand, TAggregate>(executeCommandDefinition, agg, commandName);
        }

        private async Task ExecuteCommandCommon<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition, TAggregate agg, string commandName) where TAggregate : Aggregate
        {
            // The cast requires the stored command to derive from DomainCommand; the generic
            // SendCommand enforces this, while reflective registrations do not.
            var aggregateID = ((DomainCommand)executeCommandDefinition.Command).AggregateID;
            // An unset AggregateID would load and save under an empty ID, so the command is
            // rejected before any event store work.
            if (aggregateID == default(Guid)) throw new DomainCommandException((DomainCommand)executeCommandDefinition.Command, $"AggregateID for command {typeof(TCommand)} was not set. Did you forget to associate the command with an aggregate instance?");
            agg.AggregateID = aggregateID;
            IEventStore eventStore = null;
            if (_eventStoreFactory != null)
            {
                // A new event store is created per command for the command's tenant, which keeps
                // each tenant's streams separate.
                eventStore = await _eventStoreFactory.Create(executeCommandDefinition.TenantCode, "", _errorLogger);
            }

            // Stays empty when hydration is off, which also turns off the checks of new event IDs
            // against the stored stream.
            DomainEvent[] priorEvents = Array.Empty<DomainEvent>();
            if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling)
            {
                // Need to ensure events don't have duplicates after the command is handled
                if (eventStore != null)
                {
                    var eventsBefore = await eventStore.FindEvents<TAggregate>(agg.AggregateID, executeCommandDefinition.TenantCode, executeCommandDefinition.CancellationToken);
                    priorEvents = eventsBefore.ToArray();
                    // Replaying the stored events brings the aggregate to its current state before
                    // Handle runs, so the handler's decisions see earlier changes.
                    agg.ApplyEvents(priorEvents);
                }
                else
                {
                    // Hydration was requested but cannot happen; the error is logged and handling
                    // goes on against the aggregate in its initial state.
                    _errorLogger.AddToErrorLog(new SimpleFriendlyException("ShouldHydrateAggregateDuringCommandHandling was specified on the command, but EventStore was null", "Make sure EventStore is registered OR change command handling"), LogMetaData.Create(executeCommandDefinition?.TenantCode, aggregateID, typeof(TAggregate).Name));
                }
            }

            List<DomainEvent> resultEvents = new List<DomainEvent>();

            // A null result means the aggregate implements no matching handler interface; together
            // with a cancelled token it ends the method silently, with nothing saved or published
            // and HasSavedEvents left false.
            var newlyProducedEvents = InvokeHandleOn<TCommand>(agg, (TCommand)executeCommandDefinition.Command);
            if (newlyProducedEvents == null || executeCommandDefinition.CancellationToken.IsCancellationRequested) return;

            // Enforce unique IDs within produced events and against prior
            var listOfIDS = new HashSet<Guid>();
            foreach (var newlyProducedEvent in newlyProducedEvents)
            {
                // HashSet.Add returns false for an ID already seen in this batch, so two produced
                // events sharing an ID reject the whole command before anything is saved.
                if (!listOfIDS.Add(newlyProducedEvent.ID)) throw new SimpleFriendlyException($"ExecuteCommand: The list of events contains duplicate event IDs for aggregate '{agg.GetType().Name}' with Aggregate ID '{agg.AggregateID}'.  Possible duplicate event: {newlyProducedEvent.GetType().FullName}", "Please ensure each event has a unique ID.");
                // A linear scan of the stored stream for each new event; with 200 stored events
                // and 3 new ones that is up to 600 comparisons.
                if (priorEvents.Any(x => x.ID == newlyProducedEvent.ID)) throw new SimpleFriendlyException($"ExecuteCommand: Event ID '{newlyProducedEvent.ID}' already exists in stream for aggregate {agg.AggregateID}.", "Do not reuse event IDs.");

                // Created times of Local or Unspecified kind are logged as a warning and converted
                // with ToUniversalTime, so stored events carry UTC times.
                if (newlyProducedEvent.Created.Kind != DateTimeKind.Utc)
                {
                    _errorLogger.AddToSystemLog($"WARNING: For aggregate '{typeof(TAggregate).Name}', event '{newlyProducedEvent.GetType().Name}' found with Created date in '{newlyProducedEvent.Created.Kind}' time.  It will be converted to UTC.  Please update the domain model to set created dates in UTC.");
                    newlyProducedEvent.Created = newlyProducedEvent.Created.ToUniversalTime();
                }

                // Applying each event as it is accepted lets the policies below see the aggregate
                // in its state after that event.
                if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling) agg.ApplyEvents(new[] { newlyProducedEvent });
                // Policies run for each event, in order; an exception from a policy ends the
                // command before anything is saved.
                await RunPoliciesAsync<TCommand, TAggregate>((TCommand)executeCommandDefinition.Command,
                    agg,
                    newlyProducedEvent,
                    executeCommandDefinition.TenantCode,
                    executeCommandDefinition.CancellationToken);

                resultEvents.Add(newlyProducedEvent);

                // Cancellation checked between events discards the whole batch, including events
                // already accepted, since saving happens only after the loop.
                if (executeCommandDefinition.CancellationToken.IsCancellationRequested)
                {
                    _errorLogger.AddToSystemLog($"WARNING: Cancellation was requested during ExecuteCommand<{typeof(TCommand).Name}, {typeof(TAggregate).Name}>(), domain event was '{newlyProducedEvent.GetType().Name}'");
                    return;
                }
            }

            // Persist events
            if (eventStore != null && resultEvents.Count > 0)
            {
                // Only the hydrating path loaded prior events, so only there is there a stored
                // stream to compare against.
                if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling)
                {
                    foreach (var resultEvent in resultEvents)
                    {
                        if (priorEvents.Any(x => x.ID == resultEvent.ID))
                        {
                            var foundEvent = priorEvents.First(x => x.ID == resultEvent.ID);
                            throw new SimpleFriendlyException($"ExecuteCommand: The list of events in aggregate '{agg.GetType().Name}' for Aggregate ID '{agg.AggregateID}' already contains an event '{foundEvent}' with ID '{foundEvent.ID}'.  The event with duplicate is '{resultEvent.GetType().Name}'", "Please make sure you are not assigning event.ID = command.ID in the aggregate command handler.  Events should have their own IDs");
                        }
                    }
                }
                // The whole batch is saved in one call under the command's tenant and aggregate
                // ID.
                await eventStore.SaveEventsFor<TAggregate>(agg.AggregateID, executeCommandDefinition.TenantCode, resultEvents.ToArray(), executeCommandDefinition.CancellationToken);
            }
            // Set even when no store exists or no events were produced; from here on a failure
            // comes from publishing and must not trigger the retry in the obsolete SendCommand.
            executeCommandDefinition.HasSavedEvents = true;

            // Publish after successful persistence
            foreach (var resultEvent in resultEvents)
            {
                if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}]): Publishing Event: {resultEvent.GetType().Name}");
                // Events are published one at a time; if subscribers of one event fail, the
                // exception stops publishing of the remaining events and reaches the caller,
                // although all of them are already saved.
                await PublishEventToSubscribersAsync(resultEvent, executeCommandDefinition.TenantCode);
            }

            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}]): Added Events: {resultEvents.GetCSVListOfDomainEventNames()}");
        }

        private IEnumerable<DomainEvent> InvokeHandleOn<TCommand>(Aggregate agg, TCommand command)
        {
            // The plain handler interface is tried first and called directly without reflection.
            if (agg is IHandleCommand<TCommand> handleFn) return handleFn.Handle(command);
            // fallback to injected services path
            var match = agg.GetType().GetInterfaces().FirstOrDefault(i => CommandHandlerInterfaces.IsServiceInjected(i) && i.GetGenericArguments()[0] == typeof(TCommand));
            if (match == null) return null;
            var genericArgs = match.GetGenericArguments();
            // A match with three generic arguments, the command and two service types, gives a
            // three-element array: the command, then the two services resolved from the root
            // provider in that order.
            var invokeParams = new object[genericArgs.Length];
            invokeParams[0] = command;
            for (int i = 1; i < genericArgs.Length; i++)
            {
                if (_serviceProvider == null)
                    throw new InvalidOperationException($"Handling {typeof(TCommand).Name} on {agg.GetType().Name} requires service '{genericArgs[i].Name}', but the dispatcher has no IServiceProvider.");
                // Services come from the root provider, not a scope, and a missing registration
                // fails with a message naming the service.
                invokeParams[i] = _serviceProvider.GetService(genericArgs[i]) ??
                    throw new InvalidOperationException($"Handling {typeof(TCommand).Name} on {agg.GetType().Name} requires service '{genericArgs[i].Name}', which is not registered in the dispatcher's IServiceProvider.");
            }
            try
            {
                // Handle is looked up on the interface type, so explicit interface implementations
                // on the aggregate are reached as well.
                return (IEnumerable<DomainEvent>) match.GetMethod("Handle").Invoke(agg, invokeParams);
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                // Rethrows the handler's own exception with its original stack trace instead of
                // the reflection wrapper, so callers and the retry filter see the real exception
                // type.
                ExceptionDispatchInfo.Capture(tex.InnerException).Throw();
                throw; // unreachable; satisfies return path
            }
        }

        public void AddSubscriberForAsync<TEvent>(ISubscribeToAsync<TEvent> subscriber, string tenantCode)
        {
            // A null subscriber is ignored rather than rejected.
            if (subscriber == null) return;
            // Registrations are not checked for duplicates; adding the same subscriber twice makes
            // it receive each event twice.
            EnsureTenantEventList(tenantCode, typeof(TEvent));
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriber.GetType(),
                RequiresScope = false,
                InvokeAsync = async (_, evt, tcode) => { await subscriber.Apply((TEvent)evt, tcode); }
            });
        }

        public void AddDynamicSubscriberForEvent<TEvent>(IDynamicEventSubscriber subscriber, string tenantCode) where TEvent : DomainEvent
        {
            if (subscriber == null) return; // e.g. a tenant or configuration isn't relevant for this type of subscriber
            // Stored under the generic event type, so this subscriber is reached only when an
            // event of exactly that runtime type is published.
            EnsureTenantEventList(tenantCode, typeof(TEvent));
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriber.GetType(),
                RequiresScope = false,
                InvokeAsync = async (_, evt, tcode) => { await subscriber.Apply((TEvent)evt, tcode); }
            });
        }

        // [Obsolete] kept for compatibility
        [Obsolete("Use ScanAssemblyForCommandHandlers() and ScanAssemblyForAsyncSubscribers() instead")]
        public void ScanAssembly(Assembly assembly, string tenantCode)
        {
            // Each concrete type yields one pair per matching handler interface, so an aggregate
            // handling three commands registers three handlers.
            var handlers = from t in assembly.GetTypes()
                           where !t.IsAbstract && !t.IsInterface
                           from i in t.GetInterfaces()
                           where CommandHandlerInterfaces.Matches(i)
                           let args = i.GetGenericArguments()
                           select new { CommandType = args[0], AggregateType = t };
            // Passing Type.EmptyTypes selects the parameterless AddCommandHandlerFor overload
            // rather than the factory one, which has one parameter.
            foreach (var r in handlers) GetType().GetMethod("AddCommandHandlerFor", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null).MakeGenericMethod(r.CommandType, r.AggregateType).Invoke(this, new object[] { });

            var asyncSubscribers = from t in assembly.GetTypes()
                                    where !t.IsAbstract && !t.IsInterface
                                    from i in t.GetInterfaces()
                                    where i.GetTypeInfo().IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>)
                                    select new { Type = t, EventType = i.GetGenericArguments()[0] };
            // One instance is made per subscriber type and interface with its parameterless
            // constructor, and it is used for every event of that type for this tenant; a type
            // with no such constructor makes Activator throw.
            foreach (var s in asyncSubscribers) GetType().GetMethod("AddSubscriberForAsync").MakeGenericMethod(s.EventType).Invoke(this, new object[] { CreateInstanceOf(s.Type), tenantCode });
        }

        public void ScanAssemblyForCommandHandlers(Assembly assembly, IServiceCollection serviceCollection, bool isStrictMode = true)
        {
            // The service collection is only checked for null here; registration goes into the
            // dispatcher's own table.
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (serviceCollection == null) throw new ArgumentNullException(nameof(serviceCollection));

            var handlers = from t in assembly.GetTypes()
                           where !t.IsAbstract && !t.IsInterface
                           from i in t.GetInterfaces()
                           where CommandHandlerInterfaces.Matches(i)
                           let args = i.GetGenericArguments()
                           select new { CommandType = args[0], AggregateType = t };

            foreach (var r in handlers)
            {
                try
                {
                    // GetConstructors returns public constructors only, so a non-public
                    // parameterless constructor sends the type down the factory path instead.
                    var hasParameterless = r.AggregateType.GetConstructors().Any(c => c.GetParameters().Length == 0); // parameterless ctor?
                    if (hasParameterless)
                    {
                        // NOTE: This reflection-based parameterless path is retained intentionally to preserve
                        // backward compatibility with the full distribution of deployed aggregates.
                        // You CAN still hardwire the use of a Factory Lambda with AddCommandHandlerFor<TCommand, TAggregate>(factoryFunc)
                        GetType().GetMethod("AddCommandHandlerFor", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null).MakeGenericMethod(r.CommandType, r.AggregateType).Invoke(this, Array.Empty<object>());
                    }
                    else
                    {
                        // OPTIONAL: This path is primarily useful for non-DI command handling scenarios.
                        // DI configurations should pass in an aggregate factory with AddCommandHandlerFor<TCommand, TAggregate>(factoryFunc).
                        // Use the factory overload: AddCommandHandlerFor<TCommand, TAggregate>(Func<TAggregate> factory)
                        // Prefer a delegate like sp => AggregateFactory.CreateInstance<TAggregate>(sp)
                        var factoryMethod = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .First(m => m.Name == nameof(AddCommandHandlerFor) && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 1);
                        // The factory overload is selected as the AddCommandHandlerFor with two
                        // generic arguments and one parameter, then closed over the scanned
                        // command and aggregate types.
                        var constructedMethod = factoryMethod.MakeGenericMethod(r.CommandType, r.AggregateType);
                        // This path still needs service provider usage for PrimaryConstructor injection
                        var factoryDelegateBuilder = typeof(FactoryBuilder<>).MakeGenericType(r.AggregateType);
                        // The builder gets a delegate that reads the provider field when called,
                        // so a provider set later through SetServiceProvider is used by commands
                        // sent afterwards.
                        var builderInstance = Activator.CreateInstance(factoryDelegateBuilder, new Func<IServiceProvider>(() => _serviceProvider), r.AggregateType);
                        var getFactoryMethod = builderInstance.GetType().GetMethod("GetFactory");
                        var aggregateFactoryDelegate = getFactoryMethod.Invoke(builderInstance, null);
                        // The factory delegate is passed as an object array, matching the single
                        // Func<TAggregate> parameter of the overload.
                        constructedMethod.Invoke(this, new[] { aggregateFactoryDelegate });
                    }
                }
                catch (Exception e)
                {
                    // In non-strict mode a failing type is only logged and the scan moves on; in
                    // strict mode the first failure ends the scan, leaving earlier pairs
                    // registered and later ones not.
                    _errorLogger.AddToErrorLog(e, LogMetaData.None);
                    // in strict mode rethrow so caller can fail fast
                    if (isStrictMode) throw;
                }
            }
        }

        /// <summary>
        /// Being generic in the aggregate type lets reflection, via MakeGenericType, obtain a
        /// strongly typed Func&lt;TAggregate&gt; for a type known only at run time.
        /// </summary>
        private class FactoryBuilder<TAggregate> where TAggregate : Aggregate
        {
            private readonly Func<IServiceProvider> _sp;
            private readonly Type _target;

            public FactoryBuilder(Func<IServiceProvider> sp, Type target)
            {
                this._sp = sp;
                this._target = target;
            }

            public Func<TAggregate> GetFactory()
            {
                // Each invocation fetches the provider again and creates a new aggregate with an
                // empty ID, which ExecuteCommandCommon later replaces from the command.
                return () => (TAggregate)AggregateFactory.CreateInstance(_sp(), _target, Guid.Empty);
            }
        }

        // Generalized common method for scanning subscribers per tenant
        public async Task<bool> ScanAssemblyForAsyncSubscribers(Assembly assembly, string tenantCode, bool isStrictMode = true, string eventStoreTag = "")
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (tenantCode == null) throw new ArgumentNullException(nameof(tenantCode));

            // Determine once per tenant whether an event store can be created for this tenant
            var hasEventStore = _eventStoreFactory == null || await _eventStoreFactory.CanCreateEventStoreFromTenant(tenantCode, eventStoreTag);

            var asyncSubscribers = from t in assembly.GetTypes()
                                    where !t.IsAbstract && !t.IsInterface
                                    from i in t.GetInterfaces()
                                    where i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>)
                                    let eventType = i.GetGenericArguments()[0]
                                    select new { Type = t, EventType = eventType };

            bool registeredAny = false;
            foreach (var s in asyncSubscribers)
            {
                // A type counts as needing a store when any public constructor takes an
                // IEventStore, even if another constructor does not.
                var requiresEventStore = TypeRequiresEventStore(s.Type);
                if (requiresEventStore && !hasEventStore)
                {
                    _errorLogger.AddToSystemLog($"[{_instanceID}] Skipping '{s.Type.Name}' registration for tenant '{tenantCode}' - subscriber requires IEventStore but no event store is configured.", LogMetaData.Create(tenantCode));
                    continue;
                }

                try
                {
                    // The private generic method is located by name with NonPublic binding and
                    // closed over the event type, so each subscriber type is registered for lazy,
                    // scoped resolution and not instantiated here.
                    var method = GetType().GetMethod("AddSubscriberTypeForAsync", BindingFlags.Instance | BindingFlags.NonPublic)
                        .MakeGenericMethod(s.EventType);
                    method.Invoke(this, new object[] { s.Type, tenantCode });
                    // True after at least one registration succeeds; a scan that skipped or failed
                    // every type returns false.
                    registeredAny = true;
                }
                catch (Exception e)
                {
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
                    if (isStrictMode) throw;
                }
            }
            return registeredAny;
        }

        public void ScanAssemblyForAsyncSubscribersPerTenantList(Assembly assembly, IEnumerable<string> tenantCodes, bool isStrictMode = true, string eventStoreTag = "")
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));

            foreach (var tenantCode in tenantCodes)
            {
                // Blank or whitespace tenant codes are skipped rather than rejected.
                if (string.IsNullOrWhiteSpace(tenantCode)) continue;
                try
                {
                    // Runs the async scan on the thread pool and blocks for its result, so this
                    // method can be called from synchronous startup code.
                    Task.Run(() => ScanAssemblyForAsyncSubscribers(assembly, tenantCode, isStrictMode, eventStoreTag)).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
                    // In strict mode the first failing tenant stops the loop, leaving later
                    // tenants unscanned.
                    if (isStrictMode) throw;
                }
            }
        }

        public void ScanInstanceForCommandHandlers(object instance)
        {
            // Every pair registers the instance's own type as the aggregate; the handler still
            // creates a fresh aggregate per command and does not use this instance.
            var handlers = from i in instance.GetType().GetInterfaces()
                           where CommandHandlerInterfaces.Matches(i)
                           let args = i.GetGenericArguments()
                           select new { CommandType = args[0], AggregateType = instance.GetType() };
            foreach (var r in handlers)
            {
                var dispatcherType = GetType();
                var method = dispatcherType.GetMethod("AddCommandHandlerFor", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                var genericMethod = method.MakeGenericMethod(r.CommandType, r.AggregateType);
                // A command type that already has a handler throws here, wrapped by reflection,
                // and ends the loop.
                genericMethod.Invoke(this, new object[] { });
            }
        }

        public void ScanInstanceForSubscribersPerTenantList(object instance, IEnumerable<string> tenantCodes)
        {
            var asyncSubscribers = from i in instance.GetType().GetInterfaces()
                                   where i.GetTypeInfo().IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>)
                                   select i.GetGenericArguments()[0];

            // The tenant list is materialized once so it can be walked for every event type.
            var tenants = tenantCodes.ToArray();
            foreach (var t in asyncSubscribers)
            {
                foreach (var tc in tenants)
                {
                    try
                    {
                        // The same instance is registered for every tenant, so it receives events
                        // from all of them and must tell them apart by the tenant code it is
                        // given.
                        GetType().GetMethod("AddSubscriberForAsync").MakeGenericMethod(t).Invoke(this, new object[] { instance, tc });
                    }
                    catch (Exception e)
                    {
                        // Failures are logged per tenant and event type and never rethrown, so one
                        // bad pair does not stop the others.
                        _errorLogger.AddToErrorLog(e, LogMetaData.Create(tc));
                    }
                }
            }
        }

        public void ScanInstanceForSubscribersPerTenant(object instance, string tenantCode)
        {
            var asyncSubscribers = from i in instance.GetType().GetInterfaces()
                                   where i.GetTypeInfo().IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>)
                                   select i.GetGenericArguments()[0];
            // Unlike the list variant, an exception here is not caught and ends registration for
            // the remaining event types.
            foreach (var t in asyncSubscribers) GetType().GetMethod("AddSubscriberForAsync").MakeGenericMethod(t).Invoke(this, new object[] { instance, tenantCode });
        }

        public async Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, string tenantCode, string eventStoreTag = "") where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (string.IsNullOrWhiteSpace(tenantCode)) throw new ArgumentException("tenantCode cannot be null or whitespace", nameof(tenantCode));

            var subscriberType = typeof(TSubscriber);
            // Inspects the declared TSubscriber, not the runtime type the factory returns, so an
            // interface type argument never counts as needing a store.
            var requiresEventStore = TypeRequiresEventStore(subscriberType);

            var hasEventStore = _eventStoreFactory == null
                || await _eventStoreFactory.CanCreateEventStoreFromTenant(tenantCode, eventStoreTag);
            if (requiresEventStore && !hasEventStore)
            {
                _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - subscriber requires IEventStore but no event store is configured.", LogMetaData.Create(tenantCode));
                return false;
            }

            TSubscriber instance;
            try
            {
                // The factory receives the tenant code, so it can build a subscriber bound to that
                // tenant.
                instance = subscriberFactory(tenantCode);
            }
            catch (Exception ex)
            {
                // Only handle expected "no event store" situations; rethrow everything else.
                if (!hasEventStore)
                {
                    _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory failed (likely due to missing event store): {ex.Message}", LogMetaData.Create(tenantCode));
                    return false;
                }

                // With a store available, only failures whose text points at store configuration
                // are skipped; anything else is rethrown.
                if (IsLikelyEventStoreRelatedFailure(ex))
                {
                    _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory failed with event store-related error: {ex.Message}", LogMetaData.Create(tenantCode));
                    return false;
                }

                throw;
            }

            if (instance == null)
            {
                _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory returned null.", LogMetaData.Create(tenantCode));
                return false;
            }

            // Registers the instance for every ISubscribeToAsync interface it implements, under
            // this tenant only.
            ScanInstanceForSubscribersPerTenant(instance, tenantCode);
            return true;
        }

        private static bool IsLikelyEventStoreRelatedFailure(Exception ex)
        {
            if (ex == null) return false;
            // Matching is case-insensitive: a message "Connection String missing" becomes
            // "connection string missing" and matches "connection string".
            var message = ex.Message?.ToLowerInvariant() ?? string.Empty;
            var typeName = ex.GetType().Name.ToLowerInvariant();
            // Common strings/types that might appear
            string[] keywords = { "eventstore", "event store", "event_store", "connection string", "connectionstring", "cosmos", "mongodb", "sql", "tenant not configured", "not configured for tenant" };
            // Type names are checked too, so an exception type named SqlException matches through
            // "sql" whatever its message says.
            bool IsMatch() { foreach (var k in keywords) { if (message.Contains(k) || typeName.Contains(k)) return true; } return false; }
            // Walks the inner exception chain and stops at a null inner exception, so a keyword
            // deep in the chain still counts.
            return IsMatch() || IsLikelyEventStoreRelatedFailure(ex.InnerException);
        }

        public void ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "") where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));

            foreach (var tenantCode in tenantCodes)
            {
                if (string.IsNullOrWhiteSpace(tenantCode)) continue;

                try
                {
                    // Each tenant's async registration runs on the thread pool and is waited for
                    // before the next tenant starts.
                    Task.Run(() => ScanInstanceForSubscribersPerTenantUsingFactory(subscriberFactory, tenantCode, eventStoreTag)).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // Every failure is logged and swallowed, including ones the single-tenant
                    // method rethrows, so every tenant in the list is attempted.
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
                }
            }
        }

        public async Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, string tenantCode, string eventStoreTag = "") where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (string.IsNullOrWhiteSpace(tenantCode)) throw new ArgumentException("tenantCode cannot be null or whitespace", nameof(tenantCode));

            var subscriberType = typeof(TSubscriber);
            var requiresEventStore = TypeRequiresEventStore(subscriberType);

            var hasEventStore = _eventStoreFactory == null
                || await _eventStoreFactory.CanCreateEventStoreFromTenant(tenantCode, eventStoreTag);
            if (requiresEventStore && !hasEventStore)
            {
                _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - subscriber requires IEventStore but no event store is configured.", LogMetaData.Create(tenantCode));
                return false;
            }

            TSubscriber instance;
            try
            {
                // The awaited factory's exceptions land in the same catch as a synchronous throw,
                // so both take the same skip rules.
                instance = await subscriberFactory(tenantCode);
            }
            catch (Exception ex)
            {
                // Only handle expected "no event store" situations; rethrow everything else.
                if (!hasEventStore)
                {
                    _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory failed (likely due to missing event store): {ex.Message}", LogMetaData.Create(tenantCode));
                    return false;
                }

                if (IsLikelyEventStoreRelatedFailure(ex))
                {
                    _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory failed with event store-related error: {ex.Message}", LogMetaData.Create(tenantCode));
                    return false;
                }

                throw;
            }

            if (instance == null)
            {
                _errorLogger.AddWarningToErrorLog($"[{_instanceID}] Skipping '{subscriberType.Name}' registration for tenant '{tenantCode}' - factory returned null.", LogMetaData.Create(tenantCode));
                return false;
            }

            // Registration reuses the instance-scan method, so subscriptions follow the interfaces
            // the instance implements, not the declared TSubscriber.
            ScanInstanceForSubscribersPerTenant(instance, tenantCode);
            return true;
        }

        public async Task ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "") where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));

            foreach (var tenantCode in tenantCodes)
            {
                if (string.IsNullOrWhiteSpace(tenantCode)) continue;

                try
                {
                    // Tenants are processed one at a time; a failure is logged and the loop
                    // continues with the next tenant.
                    await ScanInstanceForSubscribersPerTenantUsingFactory(subscriberFactory, tenantCode, eventStoreTag);
                }
                catch (Exception e)
                {
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
                }
            }
        }

        /// <summary>
        /// Requires a public parameterless constructor; otherwise Activator throws, and the
        /// obsolete ScanAssembly surfaces that to its caller.
        /// </summary>
        private object CreateInstanceOf(Type t) => Activator.CreateInstance(t);

        private static bool TypeRequiresEventStore(Type subscriberType)
        {
            if (subscriberType == null) return false;
            // Assignability covers parameters typed as IEventStore or as any type implementing it.
            return subscriberType.GetConstructors().Any(ctor => ctor.GetParameters().Any(param => typeof(IEventStore).IsAssignableFrom(param.ParameterType)));
        }

        private void EnsureTenantEventList(string tenantCode, Type eventType)
        {
            // Creates the tenant entry and then the event-type list on demand, so callers can
            // index both levels right after this call.
            if (!_eventSubscribersAsync.ContainsKey(tenantCode))
            {
                _eventSubscribersAsync.Add(tenantCode, new Dictionary<Type, List<SubscriberRegistration>>());
            }
            if (!_eventSubscribersAsync[tenantCode].ContainsKey(eventType))
            {
                _eventSubscribersAsync[tenantCode].Add(eventType, new List<SubscriberRegistration>());
            }
        }

        private void AddSubscriberTypeForAsync<TEvent>(Type subscriberType, string tenantCode)
        {
            if (subscriberType == null) throw new ArgumentNullException(nameof(subscriberType));
            // Checked at registration so a wrong type fails at startup instead of at the first
            // publish.
            if (!typeof(ISubscribeToAsync<TEvent>).IsAssignableFrom(subscriberType)) throw new InvalidOperationException(subscriberType.FullName + " does not implement ISubscribeToAsync<" + typeof(TEvent).Name + ">");

            EnsureTenantEventList(tenantCode, typeof(TEvent));
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriberType,
                RequiresScope = true,
                InvokeAsync = async (provider, evt, tcode) =>
                {
                    if (provider == null) throw new InvalidOperationException("ServiceProvider was null during lazy subscriber resolution. Ensure SetServiceProvider() was called.");
                    // ActivatorUtilities can create instance even without explicit registration (will treat registry gaps as missing deps)
                    var instance = (provider.GetService(subscriberType) ?? ActivatorUtilities.CreateInstance(provider, subscriberType));
                    // Guards against a registration under the subscriber type that resolves to an
                    // object not implementing this subscription.
                    if (instance is not ISubscribeToAsync<TEvent> typed)
                        throw new InvalidOperationException($"Resolved instance {subscriberType.FullName} does not implement ISubscribeToAsync<{typeof(TEvent).Name}>.");
                    await typed.Apply((TEvent)evt, tcode);
                }
            });
        }

        private async Task RunPoliciesAsync<TCommand, TAggregate>(
            TCommand command,
            TAggregate aggregate,
            DomainEvent newlyProducedEvent,
            string tenantCode,
            CancellationToken ct)
            where TAggregate : Aggregate
        {
            // With no policies configured the method returns at once, so command handling costs no
            // reflection here.
            if (_policies == null)
                return;

            var targetInterface = typeof(ICommandPolicy<,>);

            foreach (var policy in _policies)
            {
                foreach (var itf in policy.GetType().GetInterfaces())
                {
                    if (!itf.IsGenericType)
                    {
                        continue;
                    }

                    if (itf.GetGenericTypeDefinition() != targetInterface)
                    {
                        continue;
                    }

                    var args = itf.GetGenericArguments();
                    // Only exact type matches count: a policy for a base command or base aggregate
                    // type is not run.
                    if (args[0] != typeof(TCommand) || args[1] != typeof(TAggregate))
                    {
                        continue;
                    }

                    var method = itf.GetMethod("CheckAsync");
                    if (method != null)
                    {
                        // An exception thrown synchronously inside CheckAsync arrives wrapped in
                        // TargetInvocationException; one surfaced through the returned task is
                        // rethrown by the await below.
                        var task = (Task)method.Invoke(
                            policy,
                            new object[] { command, aggregate, newlyProducedEvent, tenantCode, ct })!;
                        // Policies run one after another in the order the collection yields them,
                        // each awaited before the next starts.
                        await task.ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
