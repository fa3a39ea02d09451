/*
 * Asynchronous handler for one event type, called with the tenant code.
 */
namespace TELTATRO.CQRS.Core.ReadModel;

public interface ISubscribeToAsync<in TEvent>
{
	Task Apply(TEvent e, string? tenantCode);
}
