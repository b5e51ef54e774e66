/*
 * Lists language codes; UNKNOWN comes first and so has value 0, EN is 1, and the rest follow in
 * order.
 */
namespace welveTo {
    public enum LANGUAGE {
        UNKNOWN,
        EN,
        B5,
        GB,
        FR,
        DE,
        IT,
        ES,
        PT,
        JA,
    }
}
