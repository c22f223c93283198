/*
 * Common view of a password: its plain text, and whether it is set.
 */
namespace Elysium.CalriRa
{
    public interface IPassword
    {
        string PlainValue { get; }

        bool Configured { get; }

        bool Empty { get; }
    }
}
