/*
 * Scale settings shared by the widgets, matching how the game's UI canvas draws its sprites.
 */
namespace SeldaTra.UI
{
    internal static class UiScene
    {
        // A sliced image draws its borders at the sprite's pixels per unit times this multiplier;
        // doubling it halves their thickness, which keeps the heavy menu frame in proportion on
        // the small buttons a mod adds.
        public const float SlicedPixelsPerUnit = 2f;
    }
}
