/*
 * Assessment kinds, with None first as the default value 0.
 */
namespace Assessments
{
    public enum AssessmentType
    {
        None,
        Stabilometry,
        LimitsOfStability,
        mCTSIB,
        Symmetry,
        Stepping,
        FiveTimesSitToStand,
        ROMCOP
    }
}
