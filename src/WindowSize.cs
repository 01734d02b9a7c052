/*
 * A plain mutable pair of width and height, with no validation.
 */
namespace CalnoTra.Launcher
{
    internal struct WindowSize
    {
        internal double Width;
        internal double Height;
    }
}
