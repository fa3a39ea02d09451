/*
 * A small banking domain shared by the test classes. It has an Account aggregate with open,
 * deposit, withdraw and close commands, a Ledger whose constructor needs a service, and a strict
 * aggregate. It also holds a policy, recording subscribers, a value object and an entity. Handlers
 * return the events they produce and leave the aggregate's properties alone: those change only in
 * Apply methods, which replay runs during hydration. Extra type arguments on IHandleCommand, such
 * as FeeSchedule and AuditTrail, reach the handler as method parameters.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.ReadModel;

namespace TELTATRO.CQRS.Core.Tests;

public class OpenAccount : DomainCommand { public string Owner { get; set; } = ""; }
public class Deposit : DomainCommand { public decimal Amount { get; set; } }
public class Withdraw : DomainCommand { public decimal Amount { get; set; } }
public class CloseAccount : DomainCommand { }
public class PostEntry : DomainCommand { public decimal Amount { get; set; } }

public class AccountOpened : DomainEvent { public string Owner { get; set; } = ""; }
public class Deposited : DomainEvent { public decimal Amount { get; set; } }
public class Withdrawn : DomainEvent { public decimal Amount { get; set; } }
public class AccountClosed : DomainEvent { public string Note { get; set; } = ""; }
public class EntryPosted : DomainEvent { public decimal Amount { get; set; } }

/// <summary>
/// The fee is 1 unless a test registers another FeeSchedule.
/// </summary>
public class FeeSchedule { public decimal Fee { get; set; } = 1; }
public class AuditTrail { public List<string> Entries { get; } = new(); }

/// <summary>
/// There is no Apply for AccountClosed, so closing changes neither owner nor balance, and the
/// aggregate tests rely on that event being skipped.
/// </summary>
public class Account : Aggregate,
    IHandleCommand<OpenAccount>, IHandleCommand<Deposit>, IHandleCommand<Withdraw, FeeSchedule>, IHandleCommand<CloseAccount, FeeSchedule, AuditTrail>,
    IApplyEvent<AccountOpened>, IApplyEvent<Deposited>, IApplyEvent<Withdrawn>
{
    public string? Owner { get; private set; }
    public decimal Balance { get; private set; }

    public IEnumerable<DomainEvent> Handle(OpenAccount c)
    {
        // Owner is set only by Apply(AccountOpened), so a second open on a hydrated account is
        // refused.
        if (Owner != null) throw new DomainCommandException(c, "Already open");
        return new[] { new AccountOpened { AggregateID = c.AggregateID, Owner = c.Owner } };
    }

    public IEnumerable<DomainEvent> Handle(Deposit c) => new[] { new Deposited { AggregateID = c.AggregateID, Amount = c.Amount } };

    /// <summary>
    /// The fee is added to the amount withdrawn: withdrawing 3 with a fee of 1 records 4.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(Withdraw c, FeeSchedule fees) => new[] { new Withdrawn { AggregateID = c.AggregateID, Amount = c.Amount + fees.Fee } };

    public IEnumerable<DomainEvent> Handle(CloseAccount c, FeeSchedule fees, AuditTrail audit)
    {
        // Balance is the balance before closing; with 5 and a fee of 2 the entry reads "closed at
        // 3", rounded to whole units.
        audit.Entries.Add($"closed at {Balance - fees.Fee:0}");
        return new[] { new AccountClosed { AggregateID = c.AggregateID, Note = $"fee {fees.Fee}" } };
    }

    public void Apply(AccountOpened e) => Owner = e.Owner;
    public void Apply(Deposited e) => Balance += e.Amount;
    public void Apply(Withdrawn e) => Balance -= e.Amount;
}

// An aggregate whose constructor takes a service: scanning registers it through a factory
public class Ledger : Aggregate, IHandleCommand<PostEntry>
{
    private readonly FeeSchedule _fees;
    public Ledger(FeeSchedule fees) => _fees = fees;
    /// <summary>
    /// The fee is subtracted: posting 10 with a fee of 1 stores 9.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(PostEntry c) => new[] { new EntryPosted { AggregateID = c.AggregateID, Amount = c.Amount - _fees.Fee } };
}

/// <summary>
/// Only AccountOpened can be applied, so replaying an AccountClosed makes hydration fail.
/// </summary>
public class StrictAccount : StrictAggregate<StrictAccount>, IApplyEvent<AccountOpened>
{
    public string? Owner { get; private set; }
    public void Apply(AccountOpened e) => Owner = e.Owner;
}

public class NoOverdraftPolicy : CommandPolicyBase<Withdraw, Account>
{
    public override async Task CheckAsync(Withdraw command, Account aggregateAfterApplyingNewEvents, DomainEvent newlyProducedEvent, string tenantCode, CancellationToken ct)
    {
        // A negative balance after the new Withdrawn throws, and the dispatcher tests show that
        // this stops the command before anything is saved.
        if (aggregateAfterApplyingNewEvents.Balance < 0) throw new DomainCommandException(command, "Overdraft");
    }
}

public class Recorder
{
    /// <summary>
    /// Each entry pairs the event with the tenant code it arrived with.
    /// </summary>
    public List<(DomainEvent Event, string? TenantCode)> Received { get; } = new();
}

/// <summary>
/// Able to take three event types; which ones it actually receives depends on how each test
/// registers it.
/// </summary>
public class RecordingSubscriber : ISubscribeToAsync<AccountOpened>, ISubscribeToAsync<Deposited>, ISubscribeToAsync<Withdrawn>
{
    public List<(DomainEvent Event, string? TenantCode)> Received { get; } = new();
    public Task Apply(AccountOpened e, string? tenantCode) { Received.Add((e, tenantCode)); return Task.CompletedTask; }
    public Task Apply(Deposited e, string? tenantCode) { Received.Add((e, tenantCode)); return Task.CompletedTask; }
    public Task Apply(Withdrawn e, string? tenantCode) { Received.Add((e, tenantCode)); return Task.CompletedTask; }
}

// Created through the service provider when its event arrives
public class EntryProjection : ISubscribeToAsync<EntryPosted>
{
    private readonly Recorder _recorder;
    public EntryProjection(Recorder recorder) => _recorder = recorder;
    public Task Apply(EntryPosted e, string? tenantCode) { _recorder.Received.Add((e, tenantCode)); return Task.CompletedTask; }
}

public class DynamicSubscriber : IDynamicEventSubscriber
{
    /// <summary>
    /// Keeps every event passed to Apply; SubscribeTo adds nothing, so tests register it for event
    /// types themselves.
    /// </summary>
    public List<DomainEvent> Received { get; } = new();
    public void SubscribeTo(ICollection<Type> eventTypes, IMessageDispatcher dispatcher, string? tenantCode) { }
    public Task Apply(DomainEvent domainEvent, string? tenantCode) { Received.Add(domainEvent); return Task.CompletedTask; }
}

/// <summary>
/// Declares no equality members of its own; the tests show that ValueObject&lt;Money&gt; compares
/// these private fields.
/// </summary>
public class Money : ValueObject<Money>
{
    private readonly decimal _amount;
    private readonly string _currency;
    public Money(decimal amount, string currency) { _amount = amount; _currency = currency; }
}

public class TaggedMoney : Money
{
    private readonly string _tag;
    public TaggedMoney(decimal amount, string currency, string tag) : base(amount, currency) => _tag = tag;
}

public class Customer : EntityBase
{
    /// <summary>
    /// The ID is passed on to the base with false, and an empty ID is refused there.
    /// </summary>
    public Customer(Guid id) : base(id, false) { }
}
