/*
 * Sends a command for a tenant, either by its static type or with an explicit runtime Type in the
 * untyped overload.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.CQRS.Core.CQRS;

public interface ICommandSender
{
	Task SendCommand<TCommand>(TCommand c, string tenantCode, CancellationToken cancellationToken, bool shouldHydrateAggregateDuringCommandHandling = true) where TCommand : DomainCommand;
	Task SendCommand(DomainCommand c, Type type, string tenantCode, CancellationToken cancellationToken);
}
