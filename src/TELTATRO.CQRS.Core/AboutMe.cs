/*
 * Exposes the assembly that contains AboutMe, found through its type info.
 */
using System.Reflection;

namespace TELTATRO.CQRS.Core
{
    public static class AboutMe
    {
        public static Assembly Assembly => typeof(AboutMe).GetTypeInfo().Assembly;
    }
}
