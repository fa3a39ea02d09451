/*
 * Declares an empty public class with no members or behavior.
 */
namespace TELTATRO.CQRS.MsSQL
{
    public class AboutMe
    {
    }
}
