/*
 * Command handler contracts that return the events a command produces, with variants that also
 * receive one or two extra service arguments.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.CQRS.Core.CQRS;

public interface IHandleCommand<in TCommand>
{
    IEnumerable<DomainEvent> Handle(TCommand c);
}

public interface IHandleCommand<in TCommand, TService>
{
    IEnumerable<DomainEvent> Handle(TCommand c, TService service);
}

public interface IHandleCommand<in TCommand, in TService1, in TService2>
{
    IEnumerable<DomainEvent> Handle(TCommand c, TService1 service1, TService2 service2);
}
