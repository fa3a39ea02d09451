/*
 * Declares an asynchronous contract for sending one type of command.
 */
using System.Threading.Tasks;

namespace TELTATRO.CQRS.Core.CQRS;

/// <summary>
/// Because TCommand is contravariant, a sender of a base command type can stand in for a sender of
/// any derived command type.
/// </summary>
public interface ICommandSender<in TCommand>
{
    /// <summary>
    /// 上傳指令
    /// </summary>
    Task UploadCommand(TCommand command);
  
}
