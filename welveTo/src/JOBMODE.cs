/*
 * Lists job modes: UNKNOWN is -1, ID01 to ID15 take 0 to 14, and OFFLINE stands apart at 99, so 15
 * to 98 are unused.
 */
namespace welveTo {
    public enum JOBMODE {
        UNKNOWN = -1,
        ID01 = 0,
        ID02 = 1,
        ID03 = 2,
        ID04 = 3,
        ID05 = 4,
        ID06 = 5,
        ID07 = 6,
        ID08 = 7,
        ID09 = 8,
        ID10 = 9,
        ID11 = 10,
        ID12 = 11,
        ID13 = 12,
        ID14 = 13,
        ID15 = 14,
        OFFLINE = 99,
    }
}
