/*
 * Computes a guide window's frame from its size, the optional element it points at, the screen and
 * a gap, and every result passes through Clamp so it ends wholly on the screen. Frame tries the
 * preferred side of the element, then the other side, then a bottom corner, and uses a top corner
 * when there is no element. Moved compares the current frame with a new one, so the caller
 * repositions the window only for a shift above one pixel or any change in size.
 */
namespace CalneTo.Core.Extension
{
    using System;
    using System.Linq;

    /// <summary>
    /// Where the prompt's window sits, given the element the guide points at, entirely on the screen.
    /// </summary>
    public static class GuidePlacement
    {
        /// <summary>
        /// A window frame in the system's physical screen coordinates.
        /// </summary>
        /// <param name="X">Left edge.</param>
        /// <param name="Y">Top edge.</param>
        /// <param name="Width">Width.</param>
        /// <param name="Height">Height.</param>
        public readonly record struct Box(int X, int Y, int Width, int Height)
        {
            /// <summary>
            /// The right edge.
            /// </summary>
            public int Right => X + Width;

            /// <summary>
            /// The bottom edge.
            /// </summary>
            public int Bottom => Y + Height;
        }

        /// <summary>
        /// Where the window sits: beside the element on the preferred side when there is room, then
        /// beside it on the other side, then in the bottom corner away from the preferred side. With
        /// no element, the window sits in the top corner on the preferred side.
        /// </summary>
        /// <param name="width">Window width.</param>
        /// <param name="height">Window height.</param>
        /// <param name="target">The element, or null when the guide is pointing at nothing.</param>
        /// <param name="screen">The screen it must fit on.</param>
        /// <param name="gap">Clearance kept free of the window.</param>
        /// <param name="rightToLeft">
        /// True to prefer the left side of the element (and the left corner); otherwise the right side is preferred.
        /// </param>
        /// <returns>The window's frame.</returns>
        public static Box Frame(int width, int height, Box? target, Box screen, int gap, bool rightToLeft = false)
        {
            // With no element to sit beside, the window goes to a top corner, gap pixels in from
            // the top and side edges.
            if (target is not { } at)
            {
                return Clamp(new Box(rightToLeft ? screen.X + gap : screen.Right - gap - width, screen.Y + gap, width, height), screen);
            }

            // Candidate left edges: just past the element's right edge, or far enough left that
            // the window ends gap pixels before the element.
            var right = at.Right + gap;
            var left = at.X - gap - width;
            // Example: screen from 0 to 1920, element at X 1500 with width 300, gap 8, window
            // width 400; right is 1808 and 1808 + 400 passes 1920, while left is 1092 and fits, so
            // the window goes left.
            var fitsRight = right + width <= screen.Right;
            var fitsLeft = left >= screen.X;
            // Without rightToLeft the right side wins whenever it fits; with it, the right side is
            // taken only when the left side does not fit.
            if (fitsRight && (!rightToLeft || !fitsLeft))
            {
                // The window's top lines up with the element's; Clamp lifts it when that would run
                // past the bottom of the screen.
                return Clamp(new Box(right, at.Y, width, height), screen);
            }

            // Reached when the right side does not fit, or when rightToLeft prefers a left side
            // that fits.
            if (fitsLeft)
            {
                return Clamp(new Box(left, at.Y, width, height), screen);
            }

            // Neither side has room, so the window drops to the bottom corner opposite the
            // preferred side, gap pixels in from the edges.
            return Clamp(new Box(rightToLeft ? screen.Right - gap - width : screen.X + gap, screen.Bottom - gap - height, width, height), screen);
        }

        /// <summary>
        /// Brings a frame wholly inside the screen, keeping its own size.
        /// </summary>
        /// <param name="box">The frame.</param>
        /// <param name="screen">The screen.</param>
        /// <returns>The frame, brought on.</returns>
        public static Box Clamp(Box box, Box screen) => box with
        {
            X = Math.Min(Math.Max(box.X, screen.X), Math.Max(screen.Right - box.Width, screen.X)),
            Y = Math.Min(Math.Max(box.Y, screen.Y), Math.Max(screen.Bottom - box.Height, screen.Y)),
        };

        /// <summary>
        /// A move by a pixel is jitter and not a move, so the guide leaves the window where it is.
        /// </summary>
        /// <param name="current">Where the window is.</param>
        /// <param name="next">Where it would go.</param>
        /// <returns>True when there is somewhere worth telling the window to be.</returns>
        public static bool Moved(Box current, Box next) =>
            Math.Abs(current.X - next.X) > 1 || Math.Abs(current.Y - next.Y) > 1 || current.Width != next.Width || current.Height != next.Height;
    }
}
