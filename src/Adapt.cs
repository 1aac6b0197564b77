/*
 * Declares the small enums and structs used by the grading code: grade letters, modes, best-pick
 * markers, pick marks, and role needs and gifts.
 */
namespace TierLens
{
    internal enum BestPickMarker
    {
        PulsingOutline = 0,
        BestTag = 1,
        DimOthers = 2,
        Star = 3,
        Off = 4
    }

    /// <summary>
    /// Values rise from D to S, so integer comparisons rank grades; None is below D.
    /// </summary>
    internal enum Grade
    {
        None = -1,
        D = 0,
        C = 1,
        B = 2,
        A = 3,
        S = 4
    }

    internal enum GradeMode
    {
        Adaptive,
        Static
    }

    internal enum PickMark
    {
        None = 0,
        Best = 1,
        Scrap = 2,
        Other = 3
    }

    internal struct RoleNeed
    {
        public string Role;
        public bool Scales;
    }

    internal struct RoleGive
    {
        public string Role;
        public string Kind;
        public float Amount;
        public bool Once;
    }
}
