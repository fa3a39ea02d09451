/*
 * Adds reflection helpers over Type and Assembly, builds comma-separated type-name lists for
 * messages, and sends a command whose concrete type is only known at runtime. The send path closes
 * ICommandSender's generic SendCommand over the command's runtime type, invokes it on the
 * dispatcher and awaits the returned Task. A second class reads values from a string-keyed object
 * dictionary, returning null instead of throwing when the dictionary or key is absent.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using System.Reflection;
using System.Text;

namespace TELTATRO.CQRS.Core.Extensions
{
    /// <summary>Helpers for runtime type inspection and building diagnostic strings from event/command type collections.</summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// SingleOrDefault over GetRuntimeMethods means two methods sharing the name make it throw
        /// InvalidOperationException; a missing name throws the Exception below, so null is never
        /// returned.
        /// </summary>
        public static MethodInfo? GetMethod(this Type type, string methodName)
        {
            MethodInfo? returnMethod = type.GetRuntimeMethods().SingleOrDefault(m => m.Name == methodName);
            if (returnMethod != null) return returnMethod;
            else throw new Exception("The type '" + type.Name + "' does not have the required method " + methodName);
        }

        public static IEnumerable<Type> GetTypes(this Assembly assembly)
        {
            return assembly.DefinedTypes.Select(t => t.AsType());
        }

        public static IEnumerable<Type> GetInterfaces(this Type type)
        {
            return type.GetTypeInfo().ImplementedInterfaces;
        }

        public static Type[] GetGenericArguments(this Type type)
        {
            return type.GenericTypeArguments;
        }

        /// <summary>Joins the runtime type names of <paramref name="events"/> as a comma-separated string.</summary>
        public static string GetCSVListOfDomainEventNames(this IEnumerable<DomainEvent> events)
        {
            // Uses each event's runtime type, so subclasses report their own names rather than
            // DomainEvent.
            var types = events.Select(e => e.GetType());
            return types.GetCSVListOfTypeNames();
        }

        /// <summary>Joins type names as a comma-separated string for diagnostic/logging purposes.</summary>
        public static string GetCSVListOfTypeNames(this IEnumerable<Type> types)
        {
            // Produces e.g. "OrderCreated,OrderShipped" from short type names, with no spaces; an
            // empty sequence gives an empty string.
            StringBuilder result = new StringBuilder();
            // The separator starts empty so the first name has no leading comma.
            string sep = "";
            foreach (var type in types)
            {
                result.Append(sep);
                result.Append(type.Name);
                sep = ",";
            }
            return result.ToString();
        }

        /// <summary>
        /// Sends a command whose concrete type is only known at runtime by invoking
        /// ICommandSender.SendCommand&lt;runtimeType&gt; through reflection.
        /// </summary>
        public static async Task SendCommandByRuntimeType(this IMessageDispatcher dispatcher, DomainCommand command, string tenantCode,
            CancellationToken cancellationToken)
        {
            if (dispatcher == null)
                throw new ArgumentNullException(nameof(dispatcher), "The IMessageDispatcher instance cannot be null. Ensure the dispatcher is properly initialized before calling SendCommandByRuntimeType.");

            if (command == null)
                throw new ArgumentNullException(nameof(command), "The DomainCommand instance cannot be null. Ensure a valid command object is passed to SendCommandByRuntimeType.");

            // Whitespace-only tenant codes are rejected along with null and empty ones.
            if (string.IsNullOrWhiteSpace(tenantCode))
                throw new ArgumentException("The tenantCode cannot be null or whitespace when sending command of type '" + command.GetType().Name + "'. Ensure a valid tenant code is provided.", nameof(tenantCode));

            Type commandType = command.GetType();

            // Takes the first SendCommand that is a generic definition with exactly one type
            // parameter; non-generic or multi-parameter overloads are ignored.
            MethodInfo? sendCommandMethod = typeof(ICommandSender).GetMethods()
                .FirstOrDefault(m => m.Name == "SendCommand"
                    && m.IsGenericMethodDefinition
                    && m.GetGenericArguments().Length == 1);

            if (sendCommandMethod == null)
                throw new InvalidOperationException("Failed to find the generic SendCommand<TCommand> method on ICommandSender. This indicates a potential version mismatch or corrupted assembly. Command type: '" + commandType.Name + "'");

            MethodInfo genericMethod;
            try
            {
                // MakeGenericMethod throws ArgumentException when the runtime type breaks the
                // method's generic constraints; it is rewrapped with the command type name.
                genericMethod = sendCommandMethod.MakeGenericMethod(commandType);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("Failed to create generic SendCommand method for command type '" + commandType.Name + "'. Ensure the command type is a valid generic type argument and implements DomainCommand correctly.", ex);
            }

            object? invokeResult;
            try
            {
                // Reflection does not fill in optional parameters, so all four arguments are
                // passed positionally and must match the closed method's signature in count and
                // type.
                invokeResult = genericMethod.Invoke(dispatcher, new object[] { command, tenantCode, cancellationToken, true });
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions thrown synchronously inside SendCommand arrive wrapped in
                // TargetInvocationException; the inner exception becomes the cause so its details
                // survive. Faults of the returned Task are not wrapped and surface at the await
                // below.
                throw new InvalidOperationException($"Failed to invoke SendCommand for command type '{commandType.Name}' with tenantCode '{tenantCode}'. " +
                    $"Inner exception: {ex.InnerException?.Message ?? ex.Message}", ex.InnerException ?? ex);
            }

            if (invokeResult == null)
                throw new InvalidOperationException($"SendCommand invocation returned null for command type '{commandType.Name}' with tenantCode '{tenantCode}'. " +
                    "This may indicate the command handler is not properly registered or the dispatcher is misconfigured.");

            // The cast expects SendCommand to return a Task; awaiting it passes any asynchronous
            // failure through unchanged.
            await (Task)invokeResult;
        }
    }

    /// <summary>Null-safe convenience accessors for <see cref="IDictionary{TKey,TValue}"/> of string-object pairs.</summary>
    internal static class SafeDictionaryValues
    {
        /// <summary>Returns a nullable boolean, accepting TryParse-compatible strings, yes/no variants, or non-zero ints/longs.</summary>
        internal static bool? GetSafeBooleanValue(this IDictionary<string, object>? dic, string keyName)
        {
            // Checks int, then long, then the value's string form: 2 gives true, 0L gives false,
            // "yes" and "TRUE" give true, while "1", "Y", a stored null, or a short or double give
            // null because the string path cannot parse them.
            if (dic == null)
                return null;
            else
            {
                if (dic.ContainsKey(keyName))
                {
                    if (dic[keyName] is int)
                    {
                        return ((int)dic[keyName]) != 0;
                    }
                    else if (dic[keyName] is long)
                    {
                        return ((long)dic[keyName]) != 0;
                    }
                    else
                    {
                        string keyValue = Convert.ToString(dic[keyName])!;
                        // Only these exact spellings are mapped; "YES" or "NO" stay as they are,
                        // fail TryParse and give null.
                        if (keyValue == "Yes") keyValue = "True";
                        if (keyValue == "yes") keyValue = "True";
                        if (keyValue == "No") keyValue = "False";
                        if (keyValue == "no") keyValue = "False";
                        bool outputBoolValue;
                        if (Boolean.TryParse(keyValue, out outputBoolValue))
                        {
                            return outputBoolValue;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>Returns the string representation of the value for the given key.</summary>
        internal static string? GetSafeStringValue(this IDictionary<string, object>? dic, string keyName)
        {
            if (dic == null)
                return null;
            else if (dic.ContainsKey(keyName))
            {
                // A stored null yields an empty string, because Convert.ToString(object) returns
                // string.Empty for null; only a missing dictionary or key yields null.
                return Convert.ToString(dic[keyName])!;
            }
            else return null;
        }

    }
}
