/*
 * Lists the kinds of client that event filters match subscribers against.
 */
namespace Utils
{
    public enum CLIENT_TYPE
    {
        CONTROLLER,
        TERMINAL,
        MANAGER,
        VM,
        UNKNOWN,
        ENUM_END
    }
}
