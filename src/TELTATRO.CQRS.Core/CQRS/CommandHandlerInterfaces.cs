/*
 * Recognises the three open generic IHandleCommand shapes, with no, one or two services, and tells
 * the shapes that inject services apart from the one that doesn't.
 */
using System;
using System.Linq;

namespace TELTATRO.CQRS.Core.CQRS
{
    internal static class CommandHandlerInterfaces
    {
        private static readonly Type[] Definitions = new[]
        {
                typeof(IHandleCommand<>),          // no service
                typeof(IHandleCommand<,>),         // one service
                typeof(IHandleCommand<,,>)         // two services
            };
        /// <summary>
        /// The IsGenericType check comes first because GetGenericTypeDefinition throws on a
        /// non-generic type. A closed type such as IHandleCommand&lt;X,Y&gt; reduces to
        /// IHandleCommand&lt;,&gt; and so matches.
        /// </summary>
        internal static bool Matches(Type interfaceType)
        {
            return interfaceType.IsGenericType &&
                   Definitions.Contains(interfaceType.GetGenericTypeDefinition());
        }

        /// <summary>
        /// Only the one- and two-service arities count, so IHandleCommand&lt;X&gt; gives false here
        /// even though Matches accepts it.
        /// </summary>
        internal static bool IsServiceInjected(Type interfaceType)
        {
            return
                interfaceType.IsGenericType &&
                   (
                   interfaceType.GetGenericTypeDefinition() == typeof(IHandleCommand<,>) ||
                   interfaceType.GetGenericTypeDefinition() == typeof(IHandleCommand<,,>)
                   );
        }
    }
}
