/*
 * Routes domain commands to aggregates and routes the events they produce to per-tenant
 * subscribers, all inside one process. Registration methods fill two dictionaries: command type to
 * handler delegate, and tenant code to event type to subscriber registrations. They can be called
 * directly or through reflection-driven assembly and instance scans. SendCommand looks up the
 * delegate, which builds an aggregate, optionally replays its stored events and calls its Handle
 * method. It then runs matching policies on each new event, saves the batch to the event store and
 * publishes each event to the tenant's subscribers. Neither dictionary is synchronized, so
 * registration belongs at startup, and lazily resolved subscribers need a root service provider
 * set before events are published.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.Extensions;
using TELTATRO.CQRS.Core.ReadModel;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.CQRS.Core.CQRS
{
    /// <summary>
    /// Acts as both the command entry point (ICommandSender) and the event fan-out. One instance
    /// holds one set of handlers shared by all tenants, while subscribers are kept separately per
    /// tenant code.
    /// </summary>
    public class SingleTenantMessageDispatcher : IMessageDispatcher, ICommandSender
    {
        /// <summary>
        /// Keyed by the command type used at registration. Each delegate closes over the aggregate
        /// type and, for factory registrations, the factory, so lookup needs only the command type.
        /// </summary>
        private Dictionary<Type, Func<ExecuteCommandDefinition, Task>> _commandHandlers;
        private readonly IEventStore _eventStore;
        private readonly IErrorLogger _errorLogger;
        private readonly IEnumerable<object> _policies;
        /// <summary>
        /// Tenant code, then exact runtime event type, then registrations in the order they were
        /// added. Publishing walks the list in that order, and nothing matches on base classes or
        /// interfaces of the event.
        /// </summary>
        internal Dictionary<string, Dictionary<Type, List<SubscriberRegistration>>> _eventSubscribersAsync;
        /// <summary>
        /// Only switches extra system-log tracing on. Command handling and publishing behave the
        /// same either way.
        /// </summary>
        private readonly bool _isInDebugMode;
        private string _instanceID;
        private IServiceProvider _serviceProvider; // nullable root provider
        private Func<string, Task>? _onUnknownTenant; // invoked when an event arrives for which the tenant has no subscriber list

        /// <summary>
        /// Full constructor. With an event store, commands can rehydrate aggregates from history
        /// and persist new events.
        /// </summary>
        public SingleTenantMessageDispatcher(IEventStore es,
            IErrorLogger errorLogger,
            IServiceProvider serviceProvider,
            bool isInDebugMode = false,
            IEnumerable<object> policies = null)
        {
            _eventStore = es;
            _errorLogger = errorLogger;
            _isInDebugMode = isInDebugMode;
            _serviceProvider = serviceProvider;
            _policies = policies;
            Initialize();
        }

        /// <summary>
        /// Leaves the event store null. Commands still run and publish their events, but hydration
        /// logs an error instead of loading history, and nothing is saved.
        /// </summary>
        public SingleTenantMessageDispatcher(IErrorLogger errorLogger,
            IServiceProvider serviceProvider,
            bool isInDebugMode = false,
            IEnumerable<object> policies = null)
        {
            _errorLogger = errorLogger;
            _isInDebugMode = isInDebugMode;
            _serviceProvider = serviceProvider;
            _policies = policies;
            Initialize();
        }

        /// <summary>
        /// First non-null provider wins. A later call is ignored unless replaceExisting is true,
        /// which lets startup code call this without overwriting a provider already passed to the
        /// constructor.
        /// </summary>
        public void SetServiceProvider(IServiceProvider serviceProvider, bool replaceExisting = false)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            if (_serviceProvider != null && !replaceExisting) return;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Passing null removes the hook, after which events for unregistered tenants or event
        /// types are silently dropped.
        /// </summary>
        public void SetUnknownTenantHandler(Func<string, Task> handler) { _onUnknownTenant = handler; }

        /// <summary>
        /// Resets both registries. The constructors use it too, so a freshly built dispatcher
        /// starts from the same empty state as one that has been cleared.
        /// </summary>
        private void Initialize()
        {
            // Tick count as a decimal string, last five characters. For example, a tick string
            // ending in ...738291 gives "38291".
            _instanceID = DateTime.UtcNow.Ticks.ToString()[^5..]; //just last 5 digits - enough to disambiguate messages in LOG
            // The null-conditional calls matter on the first run from a constructor, when the
            // fields are still null. On later runs they empty the old dictionaries before new ones
            // replace them.
            _commandHandlers?.Clear();
            _eventSubscribersAsync?.Clear();
            _commandHandlers = new Dictionary<Type, Func<ExecuteCommandDefinition, Task>>();
            _eventSubscribersAsync = new Dictionary<string, Dictionary<Type, List<SubscriberRegistration>>>();
        }

        public virtual void ClearHandlersAndSubscribers() { Initialize(); }

        /// <summary>
        /// The handler is found by the compile-time type argument, not by c.GetType(). A derived
        /// command sent through a base-typed variable therefore resolves the base type's handler,
        /// or none.
        /// </summary>
        public virtual async Task SendCommand<TCommand>(TCommand c, string tenantCode, CancellationToken cancellationToken, bool shouldHydrateAggregateDuringCommandHandling = true) where TCommand : DomainCommand
        {
            if (_commandHandlers.ContainsKey(typeof(TCommand)))
            {
                // The definition object carries the token, tenant and hydration choice to the
                // handler, and collects HasSavedEvents on the way back.
                var command = new ExecuteCommandDefinition(c, tenantCode, cancellationToken, shouldHydrateAggregateDuringCommandHandling);
                await _commandHandlers[typeof(TCommand)].Invoke(command);
            }
            else
            {
                throw new InvalidOperationException("No command handler registered for " + typeof(TCommand).Name);
            }
        }

        /// <summary>
        /// Looks up the handler by an explicit Type rather than by the generic argument, and always
        /// hydrates, because the definition constructor defaults that flag to true.
        /// </summary>
        [Obsolete("Seems like duplicating functionality of the other SendCommand.  Not needed?")]
        public virtual async Task SendCommand(DomainCommand c, Type type, string tenantCode, CancellationToken cancellationToken)
        {
            if (_commandHandlers.ContainsKey(type))
            {
                var command = new ExecuteCommandDefinition(c, tenantCode, cancellationToken);
                try
                {
                    await _commandHandlers[type].Invoke(command);
                }
                catch (Exception ex) when (!command.HasSavedEvents)
                {
                    if (_isInDebugMode) _errorLogger.AddToSystemLog($"SendCommand({c.GetType().Name},{type.Name}) FIRST TRY ERROR: {ex}");
                    // Waits 1.5 seconds before reusing the same definition. If the token is
                    // cancelled during the wait, Task.Delay throws and no second attempt runs. A
                    // failure on the second attempt is not caught.
                    await Task.Delay(1500, cancellationToken);
                    //try again in case the read model process has not finished process previous updates. interim solution
                    await _commandHandlers[type].Invoke(command);
                }
            }
            else
            {
                throw new InvalidOperationException("No command handler registered for " + type.Name);
            }
        }

        /// <summary>
        /// Publishes one event to every subscriber registered for its tenant and exact runtime
        /// type. Subscriber failures are gathered so that one failure doesn't stop the rest, then
        /// surfaced together after the scope is disposed.
        /// </summary>
        internal async Task PublishEventToSubscribersAsync(object e, string tenantCode)
        {
            var eventType = e.GetType();
            // Covers both a tenant with no entries at all and a tenant that has entries but none
            // for this event type.
            if (!_eventSubscribersAsync.ContainsKey(tenantCode) || !_eventSubscribersAsync[tenantCode].ContainsKey(eventType))
            {
                // The hook is read once into a local and gets one chance to register subscribers
                // for the tenant, for example by running a subscriber scan. The check below then
                // decides whether anything can be delivered.
                var hook = _onUnknownTenant; if (hook is null) return;
                await hook(tenantCode);
                // If the hook still left no matching list, the event is dropped without error.
                if (!_eventSubscribersAsync.ContainsKey(tenantCode) || !_eventSubscribersAsync[tenantCode].ContainsKey(eventType)) return;
            }
            var registrations = _eventSubscribersAsync[tenantCode][eventType];
            // A registered but empty list also returns here, before any scope is created.
            if (registrations.Count == 0) return;

            // Create scope only if at least one registration is lazy (needs DI resolution).
            bool requiresScope = registrations.Any(r => r.RequiresScope);
            // Lazy registrations created by assembly scanning resolve their subscriber per event.
            // Without a root provider none of them could run, so the whole publish fails up front
            // rather than per subscriber.
            if (requiresScope && _serviceProvider is null) throw new InvalidOperationException("Lazy subscriber resolution requires a root IServiceProvider. Call SetServiceProvider() during startup.");
            IServiceScope scope = null;
            // Eager registrations ignore the provider argument, so when no lazy ones exist the
            // root provider, possibly null, is passed unchanged.
            IServiceProvider provider = _serviceProvider;
            if (requiresScope)
            {
                // One scope is shared by every subscriber for this event. Scoped services, such as
                // a database context, are therefore the same instance across all of them and are
                // disposed together in the finally block.
                scope = _serviceProvider.CreateScope();
                provider = scope.ServiceProvider;
            }

            var subscriberExceptions = new List<Exception>();
            try
            {
                foreach (var reg in registrations)
                {
                    // The registration's ToString gives "SubscriberType -> EventType" for tracing.
                    if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].PublishEventAsync[{eventType.Name}] -> Subscriber: {reg}");
                    try { await reg.InvokeAsync(provider, e, tenantCode); }
                    catch (Exception ex) { // capture subscriber failure; don't crash other subscribers
                        subscriberExceptions.Add(ex);
                        // Failures are logged with the tenant and tagged with the event and
                        // subscriber type names, whether or not debug mode is on.
                        _errorLogger.AddToErrorLog(ex, LogMetaData.Create(tenantCode, tags: new[] { eventType.Name, reg.SubscriberType?.Name }));
                        if (_isInDebugMode) _errorLogger.AddToSystemLog($"Subscriber failure [{reg}]: {ex.Message}");
                    }
                }
            }
            finally { scope?.Dispose(); }

            // Example: three subscribers where the second throws. The first and third still run,
            // and the caller receives the second one's exception itself. If two of them throw, the
            // caller receives an AggregateException holding both.
            if (subscriberExceptions.Count > 0)
            {
                // Percolate collective failure WITHOUT wrapping: single -> original; many -> AggregateException containing originals.
                if (subscriberExceptions.Count == 1)
                {
                    // Preserve original type for single subscriber failure.
                    throw subscriberExceptions[0]; // caller sees original exception type
                }
                throw new AggregateException("Multiple read model subscriber failures occurred while processing event " + eventType.Name, subscriberExceptions);
            }
        }

        /// <summary>
        /// Registers a handler that builds a new aggregate through AggregateFactory, using the root
        /// provider, for every command. A second registration for the same command type throws,
        /// whichever overload made the first.
        /// </summary>
        public virtual void AddCommandHandlerFor<TCommand, TAggregate>()
            where TAggregate : Aggregate
        {
            if (_commandHandlers.ContainsKey(typeof(TCommand))) throw new Exception("Command handler already registered for " + typeof(TCommand).Name);
            // Execution is deferred: the lambda is stored and only runs when SendCommand finds
            // this command type.
            _commandHandlers.Add(typeof(TCommand), x => ExecuteCommand<TCommand, TAggregate>(x));
            _errorLogger.AddToSystemLog($"[{_instanceID}] *** {typeof(TAggregate).Name} registered command: {typeof(TCommand)}");
        }

        /// <summary>
        /// Registers a handler whose aggregate comes from the caller's factory, called once per
        /// command. Assembly scanning uses this overload for aggregates without a public
        /// parameterless constructor.
        /// </summary>
        public virtual void AddCommandHandlerFor<TCommand, TAggregate>(Func<TAggregate> aggregateFactory)
            where TAggregate : Aggregate
        {
            if (_commandHandlers.ContainsKey(typeof(TCommand))) throw new Exception("Command handler already registered for " + typeof(TCommand).Name);
            // The duplicate check runs first, so a duplicate registration throws even when the
            // factory is null.
            if (aggregateFactory == null) throw new ArgumentNullException(nameof(aggregateFactory));
            _commandHandlers.Add(typeof(TCommand), async (def) => await ExecuteCommandUsingFactory<TCommand, TAggregate>(def, aggregateFactory));
            _errorLogger.AddToSystemLog($"[{_instanceID}] *** (Factory) {typeof(TAggregate).Name} registered command: {typeof(TCommand)}");
        }

        /// <summary>
        /// Builds the aggregate with Guid.Empty as its initial ID. ExecuteCommandCommon overwrites
        /// that ID with the command's AggregateID before any events are replayed.
        /// </summary>
        private async Task ExecuteCommand<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition) where TAggregate : Aggregate
        {
            var commandName = executeCommandDefinition.Command.GetType().Name;
            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}])");
            var aggregate = AggregateFactory.CreateInstance<TAggregate>(_serviceProvider!, Guid.Empty);
            await ExecuteCommandCommon<TCommand, TAggregate>(executeCommandDefinition, aggregate, commandName);
        }

        private async Task ExecuteCommandUsingFactory<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition, Func<TAggregate> factory) where TAggregate : Aggregate
        {
            var commandName = executeCommandDefinition.Command.GetType().Name;
            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand(Factory)[{commandName}])");
            // The factory runs per command, so each command sees a fresh aggregate unless the
            // factory itself returns a shared one.
            TAggregate? aggregate = factory();
            if (aggregate is null) { throw new InvalidOperationException("Factory returned null for aggregate type " + typeof(TAggregate).FullName); }
            await ExecuteCommandCommon<TCommand, TAggregate>(executeCommandDefinition, aggregate, commandName);
        }

        /// <summary>
        /// Shared command pipeline: validate the aggregate ID, optionally replay history, let the
        /// aggregate handle the command, then check and adjust each new event and run policies on
        /// it. After that it saves the batch once, marks it saved and publishes each event.
        /// Cancellation or a null result from the handler ends it early with nothing saved or
        /// published.
        /// </summary>
        private async Task ExecuteCommandCommon<TCommand, TAggregate>(ExecuteCommandDefinition executeCommandDefinition, TAggregate aggregate, string commandName) where TAggregate : Aggregate
        {
            var aggregateIDFromCommand = ((DomainCommand)executeCommandDefinition.Command).AggregateID;
            // A command whose AggregateID is the default value cannot be tied to a stream, so it
            // is rejected before any aggregate state or store access.
            if (aggregateIDFromCommand == default) throw new DomainCommandException((DomainCommand)executeCommandDefinition.Command, $"AggregateID for command {typeof(TCommand)} was not set. Did you forget to associate the command with an aggregate instance?");
            aggregate.AggregateID = aggregateIDFromCommand;
            // Stays empty when hydration is off or there is no store. In that case the ID checks
            // against prior events below find nothing.
            DomainEvent[] priorEvents = Array.Empty<DomainEvent>();
            if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling)
            {
                if (_eventStore != null)
                {
                    // History is loaded with the caller's tenant and token, and replayed in the
                    // order the store returns it, before the command is handled.
                    var eventsBefore = await _eventStore.FindEvents<TAggregate>(aggregate.AggregateID, executeCommandDefinition.TenantCode, executeCommandDefinition.CancellationToken);
                    priorEvents = eventsBefore.ToArray();
                    aggregate.ApplyEvents(priorEvents);
                }
                else
                {
                    // Logged instead of thrown: the command still runs, but against an aggregate
                    // with no history.
                    _errorLogger.AddToErrorLog(new SimpleFriendlyException("ShouldHydrateAggregateDuringCommandHandling was specified on the command, but EventStore was null", "Make sure EventStore is registered OR change command handling"), LogMetaData.Create(executeCommandDefinition?.TenantCode, aggregateIDFromCommand, new[] { typeof(TAggregate).Name }));
                }
            }
            // A null result means the aggregate had no handler interface for this command type.
            // The method then returns quietly, so sending such a command does nothing.
            var newlyProducedEvents = InvokeHandleOn(aggregate, (TCommand)executeCommandDefinition.Command);
            List<DomainEvent> resultEvents = new();

            // Cancellation observed after Handle but before any event is processed discards the
            // produced events without saving them.
            if (newlyProducedEvents == null || executeCommandDefinition.CancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Tracks IDs within this batch. Example: two events both carrying ID X make Add return
            // false on the second, and the whole command fails before anything is saved.
            HashSet<Guid> listOfIDS = new();
            foreach (var newlyProducedEvent in newlyProducedEvents)
            {
                if (!listOfIDS.Add(newlyProducedEvent.ID)) throw new SimpleFriendlyException($"ExecuteCommand: The list of events contains duplicate event IDs for aggregate '{aggregate.GetType().Name}' with Aggregate ID '{aggregate.AggregateID}'.  Possible duplicate event: {newlyProducedEvent.GetType().FullName}", "Please ensure each event has a unique ID.");
                if (priorEvents.Any(x => x.ID == newlyProducedEvent.ID)) throw new SimpleFriendlyException($"ExecuteCommand: Event ID '{newlyProducedEvent.ID}' already exists in stream for aggregate {aggregate.AggregateID}.", "Do not reuse event IDs.");
                // Local and Unspecified times are both converted, and DateTime.ToUniversalTime
                // treats Unspecified as local time. The event object is modified in place, so the
                // stored and published event carry the UTC value.
                if (newlyProducedEvent.Created.Kind != DateTimeKind.Utc) { _errorLogger.AddToSystemLog($"WARNING: For aggregate '{typeof(TAggregate).Name}', event '{newlyProducedEvent.GetType().Name}' found with Created date in '{newlyProducedEvent.Created.Kind}' time.  It will be converted to UTC.  Please update the domain model to set created dates in UTC."); newlyProducedEvent.Created = newlyProducedEvent.Created.ToUniversalTime(); }
                if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling)
                {
                    // Each event is applied as soon as it is accepted, so a policy for the next
                    // event sees the aggregate including every earlier event of the batch.
                    aggregate.ApplyEvents(new DomainEvent[] { newlyProducedEvent });
                }
                // A policy that throws aborts the command here. Saving happens only after the
                // loop, so none of the batch is persisted.
                await RunPoliciesAsync<TCommand, TAggregate>((TCommand)executeCommandDefinition.Command, aggregate, newlyProducedEvent, executeCommandDefinition.TenantCode, executeCommandDefinition.CancellationToken);
                resultEvents.Add(newlyProducedEvent);
                // Checked after each event. Cancelling mid-batch returns without saving, even
                // though earlier events were already applied to the in-memory aggregate and passed
                // their policies.
                if (executeCommandDefinition.CancellationToken.IsCancellationRequested) { _errorLogger.AddToSystemLog($"WARNING: Cancellation was requested during ExecuteCommand<{typeof(TCommand).Name}, {typeof(TAggregate).Name}>(), domain event was '{newlyProducedEvent.GetType().Name}'"); return; }
            }
            // The batch is saved in one call after every event has passed its checks and policies.
            // With no store, this step is skipped but the events are still published below.
            if (_eventStore != null && resultEvents.Count > 0)
            {
                // priorEvents is only filled when hydrating, so this comparison against history
                // can only find something in that case.
                if (executeCommandDefinition.ShouldHydrateAggregateDuringCommandHandling)
                {
                    foreach (var resultEvent in resultEvents)
                    {
                        if (priorEvents.Any(x => x.ID == resultEvent.ID))
                        {
                            var foundEvent = priorEvents.First(x => x.ID == resultEvent.ID);
                            throw new SimpleFriendlyException($"ExecuteCommand: The list of events in aggregate '{aggregate.GetType().Name}' for Aggregate ID '{aggregate.AggregateID}' already contains an event '{foundEvent}' with ID '{foundEvent.ID}'.  The event with duplicate is '{resultEvent.GetType().Name}'", "Please make sure you are not assigning event.ID = command.ID in the aggregate command handler.  Events should have their own IDs");
                        }
                    }
                }
                await _eventStore.SaveEventsFor<TAggregate>(aggregate.AggregateID, executeCommandDefinition.TenantCode, resultEvents.ToArray(), executeCommandDefinition.CancellationToken, true);
            }
            // Set before publishing, so a subscriber failure during publishing is seen by the
            // retrying SendCommand as a post-save failure. This line runs even when no store was
            // present.
            executeCommandDefinition.HasSavedEvents = true;
            // Events are published one at a time in production order. A subscriber failure on one
            // event stops publication of the events after it.
            foreach (var resultEvent in resultEvents)
            {
                if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}]): Publishing Event: {resultEvent.GetType().Name}");
                await PublishEventToSubscribersAsync(resultEvent, executeCommandDefinition.TenantCode);
            }
            if (_isInDebugMode) _errorLogger.AddToSystemLog($"CQRS[{_instanceID}].ExecuteCommand([{commandName}]): Added Events: {resultEvents.GetCSVListOfDomainEventNames()}");
        }

        /// <summary>
        /// Finds the aggregate's handler for TCommand. The plain IHandleCommand&lt;TCommand&gt;
        /// interface is tried first. Otherwise the method looks for a service-injected handler
        /// interface whose first type argument is the command, resolves the remaining arguments
        /// from the root provider and invokes Handle by reflection.
        /// </summary>
        private IEnumerable<DomainEvent> InvokeHandleOn<TCommand>(Aggregate agg, TCommand command)
        {
            if (agg is IHandleCommand<TCommand> direct) return direct.Handle(command);
            var iface = agg.GetType().GetInterfaces().FirstOrDefault(i => CommandHandlerInterfaces.IsServiceInjected(i) && i.GetGenericArguments()[0] == typeof(TCommand));
            // Returning null instead of throwing is what lets ExecuteCommandCommon treat an
            // unhandled command as a silent no-op.
            if (iface is null) return null;
            var genericArgs = iface.GetGenericArguments();
            // Argument slots follow the interface's type arguments. Example: a three-argument
            // interface over command C, service A and service B gives refs = [command, resolved A,
            // resolved B].
            var refs = new object[genericArgs.Length];
            refs[0] = command;
            for (int i = 1; i < genericArgs.Length; i++)
            {
                // Services come from the root provider, not a scope. A missing provider or an
                // unregistered service type each throws with the service name before Handle is
                // called.
                refs[i] = _serviceProvider is null
                    ? throw new InvalidOperationException($"Handling {typeof(TCommand).Name} on {agg.GetType().Name} requires service '{genericArgs[i].Name}', but the dispatcher has no IServiceProvider.")
                    : _serviceProvider.GetService(genericArgs[i])
                      ?? throw new InvalidOperationException($"Handling {typeof(TCommand).Name} on {agg.GetType().Name} requires service '{genericArgs[i].Name}', which is not registered in the dispatcher's IServiceProvider.");
            }
            // MethodInfo.Invoke wraps handler exceptions in TargetInvocationException. The catch
            // rethrows the inner exception with its original stack through ExceptionDispatchInfo,
            // and the trailing throw only satisfies the compiler's flow analysis.
            try { return (IEnumerable<DomainEvent>)iface.GetMethod("Handle")!.Invoke(agg, refs)!; }
            catch (TargetInvocationException t) when (t.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(t.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Registers an already-built subscriber instance for one tenant. The same instance handles
        /// every matching event, and a null subscriber is ignored without error.
        /// </summary>
        public void AddSubscriberForAsync<TEvent>(ISubscribeToAsync<TEvent> subscriber, string tenantCode)
        {
            if (subscriber == null) return;
            EnsureTenantEventList(tenantCode, typeof(TEvent));
            // RequiresScope is false because the instance already exists. The provider argument
            // passed at publish time is ignored by this delegate.
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriber.GetType(),
                RequiresScope = false,
                InvokeAsync = async (_, evt, tcode) => await subscriber.Apply((TEvent)evt, tcode)
            });
        }

        /// <summary>
        /// Same as AddSubscriberForAsync, but for a subscriber that takes events through
        /// IDynamicEventSubscriber.Apply and is tied to TEvent only at registration.
        /// </summary>
        public void AddDynamicSubscriberForEvent<TEvent>(IDynamicEventSubscriber subscriber, string tenantCode)
            where TEvent : DomainEvent
        {
            if (subscriber == null) return;
            EnsureTenantEventList(tenantCode, typeof(TEvent));
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriber.GetType(),
                RequiresScope = false,
                InvokeAsync = async (_, evt, tcode) => await subscriber.Apply((TEvent)evt, tcode)
            });
        }

        /// <summary>
        /// Does both scans in one pass with one tenant. Every command aggregate is registered
        /// through the parameterless overload, and every subscriber is created with
        /// Activator.CreateInstance, so subscriber types need public parameterless constructors.
        /// </summary>
        [Obsolete("Use ScanAssemblyForCommandHandlers() and ScanAssemblyForAsyncSubscribers() instead")]
        public void ScanAssembly(Assembly assembly, string tenantCode)
        {
            // Yields one entry per matching handler interface. An aggregate handling three
            // commands produces three registrations, and a command handled by two aggregates makes
            // the second registration throw.
            var combosAgg = assembly.GetTypes()
                .Where(t => !t.IsAbstract && !t.IsInterface)
                .SelectMany(t => t.GetInterfaces(), (t, i) => new { t, i })
                .Where(a => CommandHandlerInterfaces.Matches(a.i))
                .Select(a => new { args = a.i.GetGenericArguments(), a.t })
                .Select(a => new
                {
                    CommandType = a.args[0],
                    AggregateType = a.t
                });

            // Passing Type.EmptyTypes selects the parameterless overload of AddCommandHandlerFor
            // among the two generic ones with that name.
            foreach (var cd in combosAgg)
                GetType().GetMethod("AddCommandHandlerFor", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)!.MakeGenericMethod(new[] { cd.CommandType, cd.AggregateType }).Invoke(this, new object[] { });

			var combos = assembly.GetTypes()
				.Where(t => !t.IsAbstract && !t.IsInterface)
				.SelectMany(t => t.GetInterfaces(), (t, i) => new { t, i })
				.Where(a => a.i.GetTypeInfo().IsGenericType)
				.Where(a => a.i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>))
				.Select(a => new { Type = a.t, EventType = a.i.GetGenericArguments()[0] });

            // The name-only lookup works because exactly one public method is named
            // AddSubscriberForAsync. Adding an overload would make GetMethod throw an ambiguity
            // error.
            foreach (var type in combos)
				GetType().GetMethod("AddSubscriberForAsync")!.MakeGenericMethod(new[] { type.EventType }).Invoke(this, new[] { CreateInstanceOf(type.Type), tenantCode });
        }

        /// <summary>
        /// Turns a runtime Type into a typed Func&lt;TAggregate&gt; for the factory overload. The
        /// provider is fetched through a delegate at each call, so it reflects SetServiceProvider
        /// calls made after scanning.
        /// </summary>
        private class FactoryBuilder<TAggregate> where TAggregate : Aggregate
        {
            private readonly Func<IServiceProvider> _sp;
            private readonly Type _target;
            public FactoryBuilder(Func<IServiceProvider> sp, Type target) { _sp = sp; _target = target; }
            public Func<TAggregate> GetFactory() { return () => (TAggregate)AggregateFactory.CreateInstance(_sp(), _target, Guid.Empty); }
        }

        /// <summary>
        /// Registers every command handled by concrete types in the assembly. Aggregates with a
        /// public parameterless constructor use the plain overload. Others get a factory that
        /// builds them through AggregateFactory with the current root provider.
        /// </summary>
        public void ScanAssemblyForCommandHandlers(Assembly assembly, IServiceCollection serviceCollection, bool isStrictMode = true)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (serviceCollection == null) throw new ArgumentNullException(nameof(serviceCollection));

            var combosAgg = assembly.GetTypes()
                .Where(t => !t.IsAbstract && !t.IsInterface)
                .SelectMany(t => t.GetInterfaces(), (t, i) => new { t, i })
                .Where(a => CommandHandlerInterfaces.Matches(a.i))
                .Select(a => new { args = a.i.GetGenericArguments(), a.t })
                .Select(a => new
                {
                    CommandType = a.args[0],
                    AggregateType = a.t
                });

            foreach (var cd in combosAgg)
            {
                try
                {
                    // Heuristic detection of constructors: parameterless, otherwise factory
                    ConstructorInfo[] ctors = cd.AggregateType.GetConstructors();
                    // Example: an aggregate with public constructors () and (IClock) counts as
                    // parameterless and takes the plain path. One with only (IClock), or no public
                    // constructor at all, takes the factory path.
                    bool hasNoDI = ctors.Any(c => c.GetParameters().Length == 0);
                    if (hasNoDI)
                    {
                        GetType().GetMethod("AddCommandHandlerFor", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)!
                            .MakeGenericMethod(new[] { cd.CommandType, cd.AggregateType })
                            .Invoke(this, Array.Empty<object>());
                    }
                    else
                    {
                        // Picks the overload with two type parameters and one parameter, which is
                        // the factory version of AddCommandHandlerFor.
                        var addWithFactory = GetType()
                            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .First(m => m.Name == "AddCommandHandlerFor"
                                        && m.GetGenericArguments().Length == 2
                                        && m.GetParameters().Length == 1);
                        var genericForFactory = addWithFactory.MakeGenericMethod(new[] { cd.CommandType, cd.AggregateType });
                        // The closure captures this dispatcher, not the provider's current value,
                        // so the provider is read when a command runs rather than at scan time.
                        object factoryBuilder = Activator.CreateInstance(typeof(FactoryBuilder<>).MakeGenericType(cd.AggregateType), new Func<IServiceProvider>(() => _serviceProvider), cd.AggregateType);
                        var getFactoryMethod = factoryBuilder.GetType().GetMethod("GetFactory");
                        object typedFactory = getFactoryMethod.Invoke(factoryBuilder, null);
                        genericForFactory.Invoke(this, new object[] { typedFactory });
                    }
                }
                catch (Exception e)
                {
                    // Errors include duplicate registrations. Those arrive wrapped in
                    // TargetInvocationException because the registration method is called through
                    // MethodInfo.Invoke.
                    _errorLogger.AddToErrorLog(e);
                    // Non-strict mode logs and moves on to the next command.
                    if (isStrictMode) throw;
                }
            }
        }

        /// <summary>
        /// Registers each subscriber type in the assembly lazily for one tenant: no instance is
        /// created now, and each publish resolves a new one in that publish's scope. The work is
        /// synchronous, and the returned task is already completed with true.
        /// </summary>
        public Task<bool> ScanAssemblyForAsyncSubscribers(Assembly assembly, string tenantCode, bool isStrictMode = true, string eventStoreTag = "")
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (tenantCode == null) throw new ArgumentNullException(nameof(tenantCode));

            var subscriberTypes = assembly.GetTypes()
                .Where(t => !t.IsAbstract && !t.IsInterface)
                .SelectMany(t => t.GetInterfaces(), (t, i) => new { t, i })
                .Where(a => a.i.IsGenericType && a.i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>))
                .Select(a => new { Type = a.t, EventType = a.i.GetGenericArguments()[0] });

            foreach (var type in subscriberTypes)
            {
                try
                {
                    // AddSubscriberTypeForAsync is private, so the lookup needs the NonPublic
                    // flag. Its exceptions also arrive wrapped in TargetInvocationException.
                    var generic = GetType().GetMethod("AddSubscriberTypeForAsync", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(type.EventType);
                    generic.Invoke(this, new object[] { type.Type, tenantCode });
                }
                catch (Exception e)
                {
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
                    if (isStrictMode) throw;
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Runs the assembly subscriber scan once per tenant code, skipping null or blank codes.
        /// </summary>
        public void ScanAssemblyForAsyncSubscribersPerTenantList(Assembly assembly, IEnumerable<string> tenantCodes, bool isStrictMode = true,
            string eventStoreTag = "")
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));

            foreach (var code in tenantCodes)
            {
                if (string.IsNullOrWhiteSpace(code)) continue;
                // In strict mode the inner scan logs and rethrows, this catch logs again and
                // rethrows, and tenants after the failing one are not scanned.
                try { ScanAssemblyForAsyncSubscribers(assembly, code, isStrictMode, eventStoreTag); }
                catch (Exception e)
                {
                    _errorLogger.AddToErrorLog(e, LogMetaData.Create(code));
                    if (isStrictMode) throw;
                }
            }
        }

        /// <summary>
        /// Registers each command the instance's type handles, using the parameterless overload.
        /// The instance itself never handles commands, because each command gets a freshly created
        /// aggregate of that type.
        /// </summary>
        public void ScanInstanceForCommandHandlers(object instance)
        {
            var combos = instance.GetType()
                .GetInterfaces()
                .Where(i => CommandHandlerInterfaces.Matches(i))
                .Select(i => new { args = i.GetGenericArguments() })
                .Select(a => new { CommandType = a.args[0], AggregateType = instance.GetType() });

            foreach (var c in combos)
            {
                var dispatcherType = GetType();
                var addMethod = dispatcherType.GetMethod("AddCommandHandlerFor", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                var generic = addMethod.MakeGenericMethod(new[] { c.CommandType, c.AggregateType });
                generic.Invoke(this, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Registers one shared instance for each subscribed event type under every tenant code
        /// given. Failures are logged and skipped, so one bad tenant doesn't stop the others.
        /// </summary>
        public void ScanInstanceForSubscribersPerTenantList(object instance, IEnumerable<string> tenantCodes)
        {
            var eventTypes = instance.GetType()
               .GetInterfaces()
               .Where(i => i.GetTypeInfo().IsGenericType)
               .Where(i => i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>))
               .Select(i => i.GetGenericArguments()[0]);

            // Materialized once because the tenant sequence is walked again for every event type.
            var codeArray = tenantCodes.ToArray();
            foreach (var et in eventTypes)
            {
                foreach (var code in codeArray)
                {
                    try
                    {
                        GetType().GetMethod("AddSubscriberForAsync")!.MakeGenericMethod(et).Invoke(this, new object[] { instance, code });
                    }
                    catch (Exception e) { _errorLogger.AddToErrorLog(e, LogMetaData.Create(code)); }
                }
            }
        }

        /// <summary>
        /// Like the list version but for one tenant, and without a catch, so the first failure
        /// propagates wrapped in TargetInvocationException.
        /// </summary>
        public void ScanInstanceForSubscribersPerTenant(object instance, string tenantCode)
        {
            var eventTypes = instance.GetType()
                .GetInterfaces()
                .Where(i => i.GetTypeInfo().IsGenericType)
                .Where(i => i.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>))
                .Select(i => i.GetGenericArguments()[0]);

            foreach (var et in eventTypes)
                GetType().GetMethod("AddSubscriberForAsync")!.MakeGenericMethod(et).Invoke(this, new object[] { instance, tenantCode });
        }

        /// <summary>
        /// Builds a tenant-specific subscriber with the factory and registers it for the subscribed
        /// event types of its runtime type, which may be more specific than TSubscriber.
        /// </summary>
        public Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, string tenantCode, string eventStoreTag = "")
            where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (string.IsNullOrWhiteSpace(tenantCode)) throw new ArgumentException("tenantCode cannot be null or whitespace", nameof(tenantCode));
            var subscriber = subscriberFactory(tenantCode);
            if (subscriber == null) throw new InvalidOperationException("Subscriber factory returned null for tenant '" + tenantCode + "'");
            ScanInstanceForSubscribersPerTenant(subscriber, tenantCode);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Calls the factory once per non-blank tenant code. Each failure is logged and that tenant
        /// is skipped.
        /// </summary>
        public void ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "")
            where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));
            foreach (var code in tenantCodes)
            {
                if (string.IsNullOrWhiteSpace(code)) continue;
                try { ScanInstanceForSubscribersPerTenantUsingFactory(subscriberFactory, code); }
                catch (Exception e) { _errorLogger.AddToErrorLog(e, LogMetaData.Create(code)); }
            }
        }

        /// <summary>
        /// Asynchronous factory variant. The factory is awaited before the same null check and
        /// instance scan as the synchronous overload.
        /// </summary>
        public async Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, string tenantCode, string eventStoreTag = "")
            where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (string.IsNullOrWhiteSpace(tenantCode)) throw new ArgumentException("tenantCode cannot be null or whitespace", nameof(tenantCode));
            var subscriber = await subscriberFactory(tenantCode);
            if (subscriber == null) throw new InvalidOperationException("Subscriber factory returned null for tenant '" + tenantCode + "'");
            ScanInstanceForSubscribersPerTenant(subscriber, tenantCode);
            return true;
        }

        /// <summary>
        /// Tenants are processed one after another, each awaited. A failing tenant is logged and
        /// the loop continues.
        /// </summary>
        public async Task ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "")
            where TSubscriber : class
        {
            if (subscriberFactory == null) throw new ArgumentNullException(nameof(subscriberFactory));
            if (tenantCodes == null) throw new ArgumentNullException(nameof(tenantCodes));
            foreach (var tenantCode in tenantCodes)
            {
                if (string.IsNullOrWhiteSpace(tenantCode)) continue;
                try { await ScanInstanceForSubscribersPerTenantUsingFactory(subscriberFactory, tenantCode); }
                catch (Exception ex) { _errorLogger.AddToErrorLog(ex, LogMetaData.Create(tenantCode)); }
            }
        }

        /// <summary>
        /// Used only by ScanAssembly for subscriber types.
        /// </summary>
        private object CreateInstanceOf(Type t) => Activator.CreateInstance(t)!;
        /// <summary>
        /// Creates missing levels so callers can index both keys directly afterwards. Existing
        /// lists are kept, so repeated registrations append rather than replace.
        /// </summary>
        private void EnsureTenantEventList(string tenantCode, Type eventType)
        {
            if (!_eventSubscribersAsync.ContainsKey(tenantCode))
            {
                _eventSubscribersAsync.Add(tenantCode, new Dictionary<Type, List<SubscriberRegistration>>());
            }
            if (!_eventSubscribersAsync[tenantCode].ContainsKey(eventType))
            {
                _eventSubscribersAsync[tenantCode].Add(eventType, new List<SubscriberRegistration>());
            }
        }
        /// <summary>
        /// Target of the reflective call in ScanAssemblyForAsyncSubscribers. The type check runs
        /// now, so a mismatch fails at scan time rather than on the first event.
        /// </summary>
        private void AddSubscriberTypeForAsync<TEvent>(Type subscriberType, string tenantCode)
        {
            if (subscriberType == null) throw new ArgumentNullException(nameof(subscriberType));
            if (!typeof(ISubscribeToAsync<TEvent>).IsAssignableFrom(subscriberType)) throw new InvalidOperationException(subscriberType.FullName + " does not implement ISubscribeToAsync<" + typeof(TEvent).Name + ">");
            EnsureTenantEventList(tenantCode, typeof(TEvent));
            _eventSubscribersAsync[tenantCode][typeof(TEvent)].Add(new SubscriberRegistration
            {
                EventType = typeof(TEvent),
                SubscriberType = subscriberType,
                RequiresScope = true,
                InvokeAsync = async (provider, evt, tcode) =>
                {
                    if (provider is null) throw new InvalidOperationException("ServiceProvider was null during lazy subscriber resolution. Ensure SetServiceProvider() was called.");
                    // A registered service is preferred. Otherwise ActivatorUtilities builds the
                    // type, filling constructor parameters from the same provider, so each event
                    // gets a new subscriber unless the container hands back a shared one.
                    object instance = provider.GetService(subscriberType) ?? ActivatorUtilities.CreateInstance(provider, subscriberType);
                    if (instance is not ISubscribeToAsync<TEvent> typed) throw new InvalidOperationException($"Resolved instance {subscriberType.FullName} does not implement ISubscribeToAsync<{typeof(TEvent).Name}>.");
                    await typed.Apply((TEvent)evt, tcode);
                }
            });
        }
        /// <summary>
        /// Runs every supplied policy object that implements ICommandPolicy for exactly this
        /// command and aggregate type, once per new event. Other objects in the list are skipped.
        /// </summary>
        private async Task RunPoliciesAsync<TCommand, TAggregate>(TCommand command, TAggregate aggregate, DomainEvent newlyProducedEvent, string tenantCode, CancellationToken ct)
            where TAggregate : Aggregate
        {
            // A null policy list, the constructor default, means no checks.
            if (_policies == null) return;
            var targetInterface = typeof(ICommandPolicy<,>);
            foreach (var policy in _policies)
            {
                foreach (var itf in policy.GetType().GetInterfaces())
                {
                    if (!itf.IsGenericType) continue;
                    if (itf.GetGenericTypeDefinition() != targetInterface) continue;
                    var args = itf.GetGenericArguments();
                    // Type arguments must match exactly, so a policy written for a base command or
                    // aggregate type is not run.
                    if (args[0] != typeof(TCommand) || args[1] != typeof(TAggregate)) continue;
                    var method = itf.GetMethod("CheckAsync");
                    if (method != null)
                    {
                        // A synchronous throw from CheckAsync arrives wrapped in
                        // TargetInvocationException. A faulted task's exception surfaces unwrapped
                        // through the await.
                        var task = (Task)method.Invoke(policy, new object[] { command, aggregate, newlyProducedEvent, tenantCode, ct });
                        await task.ConfigureAwait(false);
                    }
                }
            }
        }
        /// <summary>
        /// Describes one subscriber entry. InvokeAsync receives the scoped or root provider, the
        /// event as object and the tenant code, and does the cast to the event type itself.
        /// </summary>
        internal class SubscriberRegistration
        {
            public Type EventType { get; init; }
            public Type SubscriberType { get; init; }
            /// <summary>
            /// True only for registrations made by type through assembly scanning, which is what
            /// makes publishing create a scope.
            /// </summary>
            public bool RequiresScope { get; init; }
            public Func<IServiceProvider, object, string, Task> InvokeAsync { get; init; }
            public override string ToString() => SubscriberType?.Name + " -> " + EventType?.Name;
        }
        /// <summary>
        /// Per-send state passed from SendCommand into the stored handler delegate. It is reused
        /// unchanged on the retrying SendCommand's second attempt.
        /// </summary>
        private class ExecuteCommandDefinition
        {
            internal bool ShouldHydrateAggregateDuringCommandHandling { get; set; }
            internal Object Command { get; set; }
            internal string TenantCode { get; set; }
            internal CancellationToken CancellationToken { get; set; }
            internal bool HasSavedEvents { get; set; } // set once the events are saved: a retry after that would save them again
            public ExecuteCommandDefinition() { }
            /// <summary>
            /// Hydration defaults to on, which is why callers that don't pass the flag replay
            /// history before handling.
            /// </summary>
            public ExecuteCommandDefinition(Object command, string tenantCode, CancellationToken cancellationToken, bool shouldHydrateAggregateDuringCommandHandling = true)
            {
                ShouldHydrateAggregateDuringCommandHandling = shouldHydrateAggregateDuringCommandHandling;
                Command = command;
                TenantCode = tenantCode;
                CancellationToken = cancellationToken;
            }
        }
    }
}
