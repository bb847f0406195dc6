/*
 * Groups the font family, text sizes, weights, corner radius, spacing, control and layout sizes,
 * border, icon and timing values of one design into a single immutable record with value equality.
 */
namespace ObbeLio.Windows.Appearance;
internal sealed record DesignPrimitives(
    string Font,
    double BodyFont,
    double CaptionFont,
    ushort RegularWeight,
    ushort EmphasisWeight,
    double Radius,
    double RowHeight,
    double Gap,
    double CardInset,
    double ControlHeight,
    double NavigationHeight,
    double SidebarWidth,
    double BorderWidth,
    double IconSize,
    int SkeletonMilliseconds);
