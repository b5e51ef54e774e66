/*
 * Lists operating modes: UNKNOWN is 0, MANUAL to OTHERS follow as 1 to 4, and OFFLINE sits at 99.
 */
namespace welveTo {
    public enum OPMODE {
        UNKNOWN,
        MANUAL,
        SEMIAUTO,
        AUTO,
        OTHERS,
        OFFLINE = 99,
    }
}
