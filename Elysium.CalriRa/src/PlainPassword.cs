/*
 * Holds a password as given, in plain text; null and the empty string both count as Empty, and
 * Configured is its negation.
 */
namespace Elysium.CalriRa
{
    public class PlainPassword : IPassword
    {
        public string PlainValue { get; }

        public bool Configured { get { return !Empty; } }

        public bool Empty
        {
            get { return string.IsNullOrEmpty(PlainValue); }
        }


        public PlainPassword(string plainValue)
        {
            PlainValue = plainValue;
        }
    }
}
